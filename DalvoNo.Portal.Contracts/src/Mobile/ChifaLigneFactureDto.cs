using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Ligne d'une facture CHIFA.
/// </summary>
public record ChifaLigneFactureDto(
    string NumEnr,
    string Produit,
    string Lot,
    decimal Qte,
    decimal Ppa,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? Mont,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? MontAs,
    bool? Remboursable,
    string? Posologie = null,
    int? DureeTraitementJours = null);
