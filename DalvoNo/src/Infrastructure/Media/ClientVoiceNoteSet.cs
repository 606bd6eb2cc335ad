namespace DalvoNo.Infrastructure.Media;

/// <summary>
/// A voice note recorded about a client. Stored in the media database, table ClientVoiceNotes.
/// </summary>
public class ClientVoiceNoteSet
{
    public int Id { get; set; }
    public int ClientSetId { get; set; }
    public byte[]? WavBytes { get; set; }
    public DateTime RecordedAt { get; set; }
    public int DurationSeconds { get; set; }
}
