namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Corps d'une demande d'ouverture de tiroir : l'identifiant du <c>SessionSet</c> en cours
/// et un motif optionnel.
/// </summary>
public record OuvrirTiroirRequest(int SessionSetId, string? Motif = null);
