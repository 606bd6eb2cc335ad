namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Corps de <c>POST /api/mobile/caisse/{sessionId}/operations</c>
/// (géré seulement Versement et Entrée exceptionnelle mobile).
/// Sortie de caisse depuis mobile : hors scope (contrôle d'écart fin de session),
/// saisir depuis le portail.
/// <paramref name="SessionSetId"/> doit correspondre au SessionSSM des SessionSet
/// mobiles référencées par la session — refus explicite en prod sinon (partage
/// interdit entre SessionSSM différents).
/// </summary>
public record OperationCaisseRequest(
    int SessionSetId,
    SensOperationCaisse Sens,
    decimal Montant,
    string? Observation = null);
