namespace DalvoNo.Infrastructure.Media;

/// <summary>
/// A voice note recorded on a pending CHIFA sale. Stored in the media database, table InstanceVoiceNotes.
/// </summary>
public class InstanceVoiceNoteSet
{
    public int Id { get; set; }
    public int SortieVenteChifaId { get; set; }
    public byte[]? WavBytes { get; set; }
    public DateTime RecordedAt { get; set; }
    public int DurationSeconds { get; set; }
}
