/*
 * Manager settings; MaxRetries bounds failed resends before a queued message is dropped.
 */
namespace DalvoNo.Messaging.Core.Interfaces;

public interface IMessagingSettings
{
    string PreferredMessagingProvider { get; set; }
    string TelegramToken { get; set; }
    string DiscordToken { get; set; }
    int MaxRetries {get; set;}
}
