/*
 * Carries optional date bounds, search text and JSON criteria, plus paging that starts at page 1
 * with the shared default size.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record EntreesListRequest(
    DateOnly? Du         = null,
    DateOnly? Au         = null,
    string? Recherche    = null,
    int Page             = 1,
    int TaillePage       = JournalConventions.TaillePageDefaut,
    string? CriteresJson = null);
