using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Résultat du rapprochement commande ↔ livraison.
/// </summary>
public record RapprochementCommandeDto(
    Guid CommandeId,
    StatutCommandeMobile Statut,
    IReadOnlyList<EntreeRapprochableDto> EntreesLiees,
    IReadOnlyList<LigneRapprochementDto> Lignes,
    int NbEcarts,
    int NbLignesLivrees,
    int NbLignesCommandees,
    decimal MontantCommande,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? MontantFacture);
