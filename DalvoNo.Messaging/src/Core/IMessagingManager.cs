namespace DalvoNo.Messaging.Core;

public interface IMessagingManager
{
    /// <summary>
    /// Envoie un message en s'assurant de la potentielle sauvegarde en attente
    /// </summary>
    /// <param name="request">Contenu du message</param>
    Task SendSecureAsync(Interfaces.MessageRequest request);

    /// <summary>
    /// Récupère et traite les messages en attente (Polling)
    /// </summary>
    /// <returns>Liste des messages reçus</returns>
    Task<List<Interfaces.ReceivedMessage>> SyncPendingMessagesAsync();
}
