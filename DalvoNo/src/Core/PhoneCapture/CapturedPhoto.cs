namespace DalvoNo.Core.PhoneCapture;

/// <summary>
/// Une photo reçue depuis le téléphone.
/// </summary>
public sealed class CapturedPhoto
{
    /// <summary>Image reçue.</summary>
    public byte[] Image { get; }

    /// <summary>Quantité tapée depuis le téléphone. <c>Null</c> si pas encore saisie.</summary>
    public int? Quantite { get; }

    public CapturedPhoto(byte[] image, int? quantite)
    {
        // Stored as given; the buffer is not copied, so the sender must not reuse it.
        Image    = image;
        // Null means no quantity was typed on the phone yet.
        Quantite = quantite;
    }
}
