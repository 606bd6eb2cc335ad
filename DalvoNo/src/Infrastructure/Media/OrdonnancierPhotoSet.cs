namespace DalvoNo.Infrastructure.Media;

/// <summary>
/// A photo taken for the prescription register of a free sale (compressed bytes). Stored in the media database, table OrdonnancierPhotos.
/// </summary>
public class OrdonnancierPhotoSet
{
    public int Id { get; set; }
    public int SortieVenteLibreId { get; set; }
    public DalvoNo.Models.TypePhotoOrdonnancier Type { get; set; }
    public byte[]? PhotoBytes { get; set; }
    public DateTime CapturedAt { get; set; }
}
