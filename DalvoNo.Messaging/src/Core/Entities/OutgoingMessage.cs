/*
 * One queued outgoing message awaiting resend; RetryCount counts failed resends, checked against
 * MaxRetries by the manager.
 */
namespace DalvoNo.Messaging.Core.Entities;

public class OutgoingMessage
{
    public int Id { get; set; }
    public string TargetId { get; set; } // Numéro tel ou Chat ID
    public string Content { get; set; } = null!;
    public string? FilePath { get; set; }
    public DateTime CreatedAt { get; set; }
    public int RetryCount { get; set; }
}
