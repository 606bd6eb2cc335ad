using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// En-tête d'une facture du journal CHIFA.
/// Sert aussi bien à l'onglet (liste) qu'à la feuille (détail avec Lignes).
/// </summary>
public record ChifaFactureJournalDto(
    string NumFact,
    DateTime? DateFact,
    string? NumAssure,
    string? RangAd,
    string? Beneficiaire,
    string? NumBord,
    string? CodeCentre,
    string? Etat,
    string? Prescripteur,
    DateOnly? DateSoin,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? MontFact,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? MontAs,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? MontOff,
    int NbLignes,
    IReadOnlyList<ChifaLigneFactureDto>? Lignes = null,
    string? Telephone = null,
    bool TelephoneFamille = false);

/// <summary>Demande de détail d'une facture CHIFA.</summary>
public record ChifaFactureDetailRequest(string NumFact, TypeTableChifa? TypeTable = null, bool AvecLignes = true);

/// <summary>Table source des factures dans la base CHIFA : Factures, sinon FacturesOld.</summary>
public enum TypeTableChifa
{
    Factures,
    FacturesOld
}
