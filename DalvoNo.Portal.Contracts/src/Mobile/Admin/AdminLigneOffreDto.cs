namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Ligne de la liste admin. Le PPA/PH n'est jamais véhiculé tel quel :
/// le back ne part que <paramref name="PrixAchat"/> (PPA si
/// <paramref name="PrixEstPpa"/>, sinon sa version PH). Les nulls =
/// masqué bas prix / parapharmacie.
/// </summary>
public record AdminLigneOffreDto(
    int Id,
    string Libelle,
    AdminTypeProduitOffre Type,
    bool Apparie,
    string? CompositionPack,
    decimal? PrixAchat,
    bool PrixEstPpa,
    decimal? RemisePct,
    string? Bonus,
    int? QuantiteMinimum,
    int? Quota,
    string? Disponibilite,
    DateOnly? Expiration,
    bool Masquee,
    string? MotifMasquage,
    string MotifMasquageSuggere,
    bool Epuisee,
    IReadOnlyList<AdminPalierOffreDto> Paliers);
