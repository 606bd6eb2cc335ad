namespace DalvoNo.Infrastructure.Media;

/// <summary>
/// A photo of a supplier payment voucher. Stored in the media database, table PaiementFournisseurPhotos.
/// </summary>
public class PaiementFournisseurPhotoSet
{
    public int Id { get; set; }
    public int PaiementFournisseurId { get; set; }
    public byte[]? PhotoBytes { get; set; }
    public DateTime CapturedAt { get; set; }
}
