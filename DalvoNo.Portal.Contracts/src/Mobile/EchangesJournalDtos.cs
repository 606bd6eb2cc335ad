using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Un échange reçu ou envoyé vers/depuis une pharmacie partenaire.
/// </summary>
public record EchangeEnvoyeJournalDto(
    int Id,
    DateTime Date,
    string? PharmaciePartenaire,
    string? Employe,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? Total,
    int NbLignes,
    // Détail (null en liste, peuplé par le détail)
    IReadOnlyList<VenteLigneDto>? Lignes = null);

/// <summary>
/// Received exchange from a partner pharmacy, carrying entry lines where the sent variant carries
/// sale lines. Lignes has no ignore condition, so list views write it as null, while a null
/// TotalNet is dropped entirely and must not be read as zero.
/// </summary>
public record EchangeRecuJournalDto(
    int Id,
    DateTime DateEntree,
    string? PharmaciePartenaire,
    string? Employe,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalNet,
    int NbLignes,
    // Détail (null en liste, peuplé par le détail)
    IReadOnlyList<EntreeLigneDto>? Lignes = null);

/// <summary>Pharmacie partenaire + solde courant.</summary>
public record PharmaciePartenaireSoldeDto(int Id, string? Nom, string? Telephone, decimal Solde);
