/*
 * One incoming item from polling; IsAction is true for a button press rather than a typed message.
 */
namespace DalvoNo.Messaging.Core.Interfaces;

public class ReceivedMessage
{
    public string SenderId { get; set; }
    public string? Text { get; set; }
    public AttachmentType Type { get; set; } = AttachmentType.None;
    public string? FileId { get; set; }
    public string? FileName { get; set; }
    public bool IsAction { get; set; }
}
