namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Body de requête pour changer le statut d'une commande
/// </summary>
public record CommandeClientStatutRequest(
    int CommandeClientId,
    StatutCommandeClientMobile Statut
);
