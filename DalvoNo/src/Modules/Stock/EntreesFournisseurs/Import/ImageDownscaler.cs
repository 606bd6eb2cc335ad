namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// Redimensionne l'image envoyée au gateway IA pour rester sous la limite de 4 Mo :
/// côté long plafonné (~3072 px), puis JPEG ré-encodé qualité 90, avec une baisse d'échelle
/// progressive si le fichier reste trop lourd malgré tout.
/// Les couleurs sont préservées : JPEG 24 bits (pas de réduction de palette), aucune modification
/// couleur — seule la taille et la résolution changent.
///
/// Rotation EXIF : l'orientation portée par les métadonnées est appliquée avant le
/// redimensionnement.
/// </summary>
internal static class ImageDownscaler
{
    /// <summary>Côté long maximum (px).</summary>
    public const int MaxLongSidePx = 3072;

    /// <summary>Plafond de sécurité en octets (4 Mo). Si l'image dépasse ce plafond après
    /// l'encodage, on réduit encore l'échelle par paliers.</summary>
    public const long MaxUploadBytes = 4 * 1024 * 1024;

    /// <summary>Qualité JPEG du ré-encodage.</summary>
    public const int JpegQuality = 90;

    /// <summary>Retourne le même tableau si l'image tient déjà sous les deux plafonds ou ne peut
    /// être décodée ; sinon retourne un buffer JPEG de dimensions réduites.</summary>
    public static byte[] CapForUpload(byte[] sourceBytes)
    {
        // A null input is returned as null rather than throwing.
        if (sourceBytes is null) return sourceBytes!;

        try
        {
            using MemoryStream inStream = new(sourceBytes);
            BitmapDecoder decoder = BitmapDecoder.Create(
                inStream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            BitmapFrame frame = decoder.Frames[0];
            // Orientation is applied before measuring, so a rotated portrait photo is measured
            // along its displayed long side.
            BitmapSource src = ApplyExifOrientation(frame);

            int longSide = Math.Max(src.PixelWidth, src.PixelHeight);
            // Capped at 1 so images are never enlarged: a 6144-pixel side gives 0.5, a 2000-pixel
            // side gives 1.
            double scale = Math.Min(1.0, MaxLongSidePx / (double)longSide);

            if (scale >= 1.0 && sourceBytes.Length <= MaxUploadBytes)
            {
                // Pas plus grande, pas plus lourde → on retourne l'original pour éviter une re-encode inutile.
                return sourceBytes;
            }

            double attemptScale = scale;
            byte[] result = sourceBytes;
            // Trois paliers maximum : scale, scale * 0,8 (-20 % dimensions), scale * 0,64
            // (-36 % dimensions).
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Dimensions only shrink between attempts; quality stays at JpegQuality.
                result = EncodeScaledJpeg(src, attemptScale, JpegQuality);
                if (result.Length <= MaxUploadBytes) break;
                attemptScale *= 0.8;
            }
            // After three attempts the last result is returned even if it still exceeds
            // MaxUploadBytes.
            return result;
        }
        catch (Exception)
        {
            // Décodage en échec (format exotique) → on renvoie l'original.
            return sourceBytes;
        }
    }

    private static byte[] EncodeScaledJpeg(BitmapSource src, double scale, int quality)
    {
        // At least one pixel on each side, since a zero-sized bitmap cannot be created.
        int targetW = Math.Max(1, (int)Math.Round(src.PixelWidth * scale));
        int targetH = Math.Max(1, (int)Math.Round(src.PixelHeight * scale));

        DrawingVisual visual = new();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (DrawingContext dc = visual.RenderOpen())
        {
            // No background is drawn, so transparent areas of the source are not flattened onto
            // white here.
            dc.DrawImage(src, new Rect(0, 0, targetW, targetH));
        }

        RenderTargetBitmap rendered = new(targetW, targetH, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(visual);

        JpegBitmapEncoder encoder = new()
        {
            QualityLevel = quality,
        };
        encoder.Frames.Add(BitmapFrame.Create(rendered));

        using MemoryStream outStream = new();
        encoder.Save(outStream);
        return outStream.ToArray();
    }

    /// <summary>
    /// Lit l'orientation EXIF (tag 274) du JPEG et applique la transformation adéquate si non neutre.
    /// Valeurs : 1=normal, 2=miroir H, 3=180°, 4=miroir V, 5=miroir H + 90° CW,
    /// 6=90° CW, 7=miroir H + 90° CCW, 8=90° CCW.
    /// </summary>
    private static BitmapSource ApplyExifOrientation(BitmapFrame frame)
    {
        Transform? transform = Transformation(frame);

        // Orientation 1 or any unknown value keeps the frame untouched.
        if (transform is null) return frame;

        TransformedBitmap tb = new(frame, transform);
        // Frozen so the transformed bitmap can be used across threads.
        tb.Freeze();
        return tb;
    }

    /// <summary>La transformation qui redresse le cadre d'après son orientation EXIF ; null si aucune.</summary>
    internal static Transform? Transformation(BitmapFrame frame)
    {
        int orientation = ReadExifOrientation(frame);
        // For 5 and 7 the rotation is listed first in the group and the mirror second.
        return orientation switch
        {
            2 => new ScaleTransform(-1, 1),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            5 => Group(new RotateTransform(90), new ScaleTransform(-1, 1)),
            6 => new RotateTransform(90),
            7 => Group(new RotateTransform(90), new ScaleTransform(1, -1)),
            8 => new RotateTransform(270),
            _ => null, // 1 ou inconnu → aucune transformation
        };
    }

    private static TransformGroup Group(Transform a, Transform b)
    {
        TransformGroup g = new();
        g.Children.Add(a);
        g.Children.Add(b);
        return g;
    }

    /// <summary>Lit le tag EXIF Orientation via les métadonnées du BitmapFrame, en best-effort.</summary>
    private static int ReadExifOrientation(BitmapFrame frame)
    {
        try
        {
            BitmapMetadata? metadata = frame.Metadata as BitmapMetadata;
            // Le path /app1/ifd/{ushort=274} pointe directement vers le tag 274 du premier IFD APP1.
            if (metadata is not null && metadata.ContainsQuery("/app1/ifd/{ushort=274}"))
            {
                object q = metadata.GetQuery("/app1/ifd/{ushort=274}")!;
                // Only a ushort value is accepted; any other type falls back to orientation 1.
                if (q is ushort ui) return ui;
            }
        }
        catch { /* Image sans EXIF lisible → orientation par défaut (normal). */ }
        return 1;
    }
}
