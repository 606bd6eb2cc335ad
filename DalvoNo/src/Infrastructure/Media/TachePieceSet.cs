namespace DalvoNo.Infrastructure.Media;

/// <summary>
/// A file attached to a task: a photo or a voice note. Stored in the media database, table TachePieces.
/// </summary>
public class TachePieceSet
{
    public int Id { get; set; }
    public Guid TacheId { get; set; }
    public string? Type { get; set; }
    public byte[]? Contenu { get; set; }
    public string? ContentType { get; set; }
    public int DureeSecondes { get; set; }
    public int? EmployeSetId { get; set; }
    public DateTime CreeLe { get; set; }
}
