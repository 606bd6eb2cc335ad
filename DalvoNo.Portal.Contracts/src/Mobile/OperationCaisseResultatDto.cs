namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Resultat de <c>POST /api/mobile/caisse/{sessionId}/operations</c>.
/// <paramref name="Id"/> = <c>LigneCaisse.Id</c> créée atomiquement, audité
/// avec prefix <c>[MOBILE]</c>. <paramref name="TiroirOuvert"/> =
/// tentative d'envoi de l'impulsion tiroir réussie (best-effort, non bloquant —
/// l'opération est quand même persistée si le tiroir n'est pas branché).
/// </summary>
public record OperationCaisseResultatDto(int Id, bool TiroirOuvert);
