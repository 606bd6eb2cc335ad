namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Detail d'un client credit, avec pagination facultative.
/// </summary>
public record ClientMouvementsRequest(int ClientId, int Page = 1, int TaillePage = JournalConventions.TaillePageDefaut);
