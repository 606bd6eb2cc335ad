namespace DalvoNo.Core.PhoneCapture;

/// <summary>
/// Données d'un lot d'images reçues depuis le téléphone.
/// </summary>
public sealed class CaptureEventArgs : EventArgs
{
    public IReadOnlyList<byte[]> Images { get; }

    /// <summary>
    /// Quantités saisies depuis le téléphone, une par image.
    /// </summary>
    public IReadOnlyList<int?> Quantites { get; }

    /// <summary>
    /// Stamped in UTC when the arguments are built, not when the phone took the photo.
    /// </summary>
    public DateTime ReceivedAt { get; } = DateTime.UtcNow;

    internal CaptureEventArgs(List<byte[]> images, List<int?>? quantites = null)
    {
        Images     = images.AsReadOnly();
        // Without quantities, one null per image is built so both lists always have the same
        // count.
        var rows = quantites ?? [.. images.Select(_ => (int?)null)];
        Quantites  = rows.AsReadOnly();
    }
}
