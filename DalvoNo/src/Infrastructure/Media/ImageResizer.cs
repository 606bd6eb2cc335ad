using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalvoNo.Infrastructure.Media;

/// <summary>Réduit une photo avant stockage : plus grand côté ramené à <paramref name="max"/> pixels, en JPEG.</summary>
public static class ImageResizer
{
    public static byte[] ResizeToMax(byte[] data, int max = 1600)
    {
        try
        {
            var frame = BitmapDecoder.Create(new MemoryStream(data), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            double scale = (double)max / Math.Max(frame.PixelWidth, frame.PixelHeight);
            if (scale >= 1) return data;
            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
            encoder.Frames.Add(BitmapFrame.Create(new TransformedBitmap(frame, new ScaleTransform(scale, scale))));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }
        catch (Exception)
        {
            // Octets illisibles comme image : gardés tels quels.
            return data;
        }
    }
}
