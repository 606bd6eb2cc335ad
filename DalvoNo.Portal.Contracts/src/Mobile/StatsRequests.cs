namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Requête d'une statistique sur une période arbitraire.
/// </summary>
public record PeriodeJournalRequest(
    DateOnly? Du = null,
    DateOnly? Au = null,
    string? Recherche = null,
    int Page = 1,
    int TaillePage = JournalConventions.TaillePageDefaut,
    string? CriteresJson = null,
    bool AvecLignes = false,
    TypeTableChifa? TypeTable = null,
    string? Beneficiaire = null);

/// <summary>
/// Liste simple de l'encours des ventes. Pas de dates : l'encours n'est pas
/// borné dans le temps.
/// </summary>
public record SimpleJournalRequest(
    string? Recherche = null,
    int Page = 1,
    int TaillePage = JournalConventions.TaillePageDefaut,
    string? CriteresJson = null);

/// <summary>
/// Liste des clients.
/// </summary>
public record ClientsListRequest(
    string? Recherche = null,
    int Page = 1,
    int TaillePage = JournalConventions.TaillePageDefaut,
    string? CriteresJson = null);
