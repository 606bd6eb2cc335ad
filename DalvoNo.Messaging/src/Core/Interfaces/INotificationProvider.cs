/*
 * Contracts between the manager and a messaging backend: the outgoing request shape with optional
 * file and buttons, a provider that sends and polls, and a store for the polling offset.
 */
namespace DalvoNo.Messaging.Core.Interfaces;

public enum AttachmentType
{
    None,
    Image,
    Document
}

public class MessageRequest
{
    public string TargetId { get; set; }
    public string? Text { get; set; }
    public string? FilePath { get; set; }
    public Dictionary<string, string>? Buttons { get; set; }
}

public interface INotificationProvider
{
    string Name { get; }
    
    Task SendMessageAsync(MessageRequest request);
    Task<List<ReceivedMessage>> PollMessagesAsync();
}

public interface IOffsetStore
{
    long GetLastUpdateId();
    void SaveLastUpdateId(long id);
}
