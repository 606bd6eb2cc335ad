/*
 * InclureCorriges and AvecLignes both default to false, and paging starts at Page 1 with
 * JournalConventions.TaillePageDefaut as the size.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record RejetsListRequest(
    bool InclureCorriges = false,
    DateOnly? Du         = null,
    DateOnly? Au         = null,
    string? Recherche    = null,
    int Page             = 1,
    int TaillePage       = JournalConventions.TaillePageDefaut,
    string? CriteresJson = null,
    bool AvecLignes      = false);
