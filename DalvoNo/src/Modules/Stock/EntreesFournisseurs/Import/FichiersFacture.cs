namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

/// <summary>
/// Lecture des fichiers de facture sélectionnés : une photo est convertie en JPEG, un PDF est
/// rendu page par page (rendu natif WinRT, pas de bibliothèque PDF) puis converti de même.
///
/// Les pages de tous les fichiers choisis sont réunies dans l'ordre, pour être lues d'un seul
/// tenant même si la facture est répartie sur plusieurs fichiers.
/// </summary>
internal static class FichiersFacture
{
    /// <summary>Plafond du nombre de pages fourni à l'IA, toutes sources confondues.</summary>
    public const int MaxPages = 20;

    /// <summary>Filtre des boîtes de sélection (photo ou PDF).</summary>
    public const string Filtre = "Factures (photo ou PDF)|*.jpg;*.jpeg;*.png;*.bmp;*.pdf|Photos|*.jpg;*.jpeg;*.png;*.bmp|PDF|*.pdf";

    /// <summary>
    /// Used only for non-JPEG sources and rendered PDF pages; JPEG files pass through untouched.
    /// </summary>
    private const int QualiteJpeg = 92;

    /// <summary>Chaque fichier donne ses pages, dans l'ordre ; un PDF en rend autant que de pages.</summary>
    public static async Task<List<byte[]>> LireAsync(IEnumerable<string> chemins)
    {
        ArgumentNullException.ThrowIfNull(chemins);

        List<byte[]> pages = [];
        foreach (string chemin in chemins)
        {
            byte[] octets = await File.ReadAllBytesAsync(chemin);
            // Detected by content, so a PDF renamed with a photo extension is still rendered page
            // by page.
            if (EstPdf(octets))
            {
                // A multi-page PDF adds all its pages at this position, keeping file order then
                // page order.
                pages.AddRange(await PagesPdfAsync(octets));
            }
            else
            {
                // Anything that is not a PDF is treated as an image; an undecodable file throws
                // from the decoder here.
                pages.Add(EnJpeg(octets));
            }
        }

        return pages;
    }

    /// <summary>
    /// <c>%PDF</c> en tête. Reconnu aux octets plutôt qu'à l'extension.
    /// </summary>
    internal static bool EstPdf(byte[] octets) =>
        octets.Length >= 4 && octets[0] == 0x25 && octets[1] == 0x50 && octets[2] == 0x44 && octets[3] == 0x46;

    /// <summary>JPEG reconnu aux octets, pour la même raison que <see cref="EstPdf"/>.</summary>
    internal static bool EstJpeg(byte[] octets) =>
        octets.Length >= 3 && octets[0] == 0xFF && octets[1] == 0xD8 && octets[2] == 0xFF;

    /// <summary>
    /// Le flux envoyé : toujours un JPEG. Les autres formats sont décodés, aplatis sur fond blanc
    /// puis encodés ; un JPEG est renvoyé inchangé, sans seconde génération.
    /// </summary>
    internal static byte[] EnJpeg(byte[] image)
    {
        // Returning the JPEG as is avoids a second lossy compression.
        if (EstJpeg(image)) return image;

        using MemoryStream entree = new(image);
        BitmapSource source = System.Windows.Media.Imaging.BitmapDecoder
            .Create(entree, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
        return EncoderJpeg(SurFondBlanc(source));
    }

    /// <summary>
    /// Facteur d'échelle faisant tenir la plus grande dimension de la page dans
    /// <paramref name="cotePx"/>, borné à 0,5–6.
    /// </summary>
    /// <remarks>
    /// La valeur par défaut est le même côté long que <see cref="ImageDownscaler.MaxLongSidePx"/>.
    /// </remarks>
    internal static double EchellePage(double largeur, double hauteur, int cotePx = ImageDownscaler.MaxLongSidePx)
    {
        double plusGrand = Math.Max(largeur, hauteur);
        // A long side of 612 points gives 3072 / 612 ≈ 5.02; a tiny page is capped at 6 and a huge
        // one floored at 0.5. A zero or negative size falls back to 1.
        return plusGrand > 0 ? Math.Clamp(cotePx / plusGrand, 0.5, 6.0) : 1.0;
    }

    /// <summary>Rend chaque page du PDF à l'échelle de <see cref="EchellePage"/>, puis en JPEG.</summary>
    private static async Task<List<byte[]>> PagesPdfAsync(byte[] octets)
    {
        using InMemoryRandomAccessStream source = new();
        Stream flux = source.AsStreamForWrite();
        await flux.WriteAsync(octets);
        await flux.FlushAsync();
        // LoadFromStreamAsync reads from the current position, so the stream is rewound after
        // writing.
        source.Seek(0);

        PdfDocument document = await PdfDocument.LoadFromStreamAsync(source);

        List<byte[]> pages = [];
        for (uint i = 0; i < document.PageCount; i++)
        {
            using PdfPage page = document.GetPage(i);
            double facteur = EchellePage(page.Size.Width, page.Size.Height);
            using InMemoryRandomAccessStream sortie = new();
            await page.RenderToStreamAsync(sortie, new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Round(page.Size.Width * facteur),
                DestinationHeight = (uint)Math.Round(page.Size.Height * facteur),
                BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
            });

            // Rewind before copying, otherwise the read starts at the end of the rendered data.
            sortie.Seek(0);
            using Stream flux2 = sortie.AsStreamForRead();
            using MemoryStream dst = new();
            await flux2.CopyToAsync(dst);
            // The rendered stream is not a JPEG, so EnJpeg flattens and encodes it.
            pages.Add(EnJpeg(dst.ToArray()));
        }

        return pages;
    }

    /// <summary>
    /// Aplatit sur fond blanc : une image transparente serait sinon encodée en JPEG sur fond
    /// noir, là où la lecture attend du texte noir sur blanc.
    /// </summary>
    private static BitmapSource SurFondBlanc(BitmapSource image)
    {
        int l = image.PixelWidth;
        int h = image.PixelHeight;

        DrawingVisual visuel = new();
        using (DrawingContext dessin = visuel.RenderOpen())
        {
            // White drawn first, then the image over it, so transparent pixels blend onto white.
            dessin.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, l, h));
            dessin.DrawImage(image, new System.Windows.Rect(0, 0, l, h));
        }

        // 96 DPI makes one drawing unit equal one pixel, so the output keeps the source pixel
        // size.
        RenderTargetBitmap rendu = new(l, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rendu.Render(visuel);
        // Frozen so it can be encoded outside the thread that created it.
        rendu.Freeze();
        return rendu;
    }

    /// <summary>Encode en JPEG à la qualité <see cref="QualiteJpeg"/>.</summary>
    private static byte[] EncoderJpeg(BitmapSource image)
    {
        System.Windows.Media.Imaging.JpegBitmapEncoder encodeur = new() { QualityLevel = QualiteJpeg };
        encodeur.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));

        using MemoryStream sortie = new();
        encodeur.Save(sortie);
        return sortie.ToArray();
    }
}
