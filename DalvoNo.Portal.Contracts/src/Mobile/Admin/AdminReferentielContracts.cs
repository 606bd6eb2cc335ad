/*
 * Immutable records carrying admin reference data, including parapharmacy entry fields and details
 * with category and form lookup lists, psychotrope classification by list and stupefiant flag, and
 * annex codes per decree molecule.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

public record AdminParapharmacieSaisie(
    int CategorieId,
    int FabricantId,
    int? FormeId,
    decimal? PrixReference,
    string? Description,
    bool AVerifier);

/// <summary>
/// Saisie nests the editable fields, so the detail response reuses the same shape as the entry
/// record.
/// </summary>
public record AdminParapharmacieDetailDto(
    Guid Id,
    string NomCommercial,
    AdminParapharmacieSaisie Saisie,
    string? FabricantTexte,
    bool APhoto);

public record AdminParapharmacieReferentielsDto(
    IReadOnlyList<AdminLookupDto> Categories,
    IReadOnlyList<AdminLookupDto> Formes);

public record AdminParapharmacieCreationIaRequest(string? Noms);

public record AdminPsychotropeDciDto(
    string Code,
    string Nom,
    AdminListePsychotrope Liste,
    bool EstStupefiant);

public record AdminPsychotropeClassementRequest(
    AdminListePsychotrope Liste,
    bool EstStupefiant);

public record AdminDecretMoleculeDto(
    string Dci,
    IReadOnlyList<string> CodesAnnexe);
