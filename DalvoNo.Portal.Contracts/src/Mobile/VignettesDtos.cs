namespace DalvoNo.Portal.Contracts.Mobile;

using DalvoNo.Portal.Contracts.Agent;

/// <summary>Cible d'affectation des lignes à une vignette (Entree ou Inventaire).</summary>
public record CibleVignettesDto(
    string Type,                       // "Entree" ou "Inventaire"
    int? EntreeId,
    int? InventaireId,
    string? Libelle,
    string? Detail,
    int NbLignes);

/// <summary>
/// Request to read label photos; Quantites is optional and, when given, supplies an optional
/// quantity per photo, presumably matched to Images by position.
/// </summary>
public record VignettesAnalyserRequest(
    IReadOnlyList<ImageScanDto> Images,
    IReadOnlyList<int?>? Quantites);

/// <summary>
/// When Valide is false, MotifRejet gives the reason; Quota is returned either way.
/// </summary>
public record VignettesAnalyseDto(
    bool Valide,
    string? MotifRejet,
    IReadOnlyList<LigneVignetteDto> Lignes,
    QuotaIaMobileDto Quota);

/// <summary>
/// Numero identifies the source image. When ProduitId is null, Candidats lists the possible products
/// instead.
/// </summary>
public record LigneVignetteDto(
    int Numero,
    string? Designation,
    string Statut,
    Guid? ProduitId,
    string? NomProduit,
    IReadOnlyList<ProduitCandidatDto> Candidats,
    decimal Quantite,
    string? Lot,
    string? Expiration,
    decimal Ppa,
    decimal Shp,
    decimal PrixVente,
    bool Incertaine,
    string? RaisonIncertitude);

public record ProduitCandidatDto(Guid Id, string Nom);
