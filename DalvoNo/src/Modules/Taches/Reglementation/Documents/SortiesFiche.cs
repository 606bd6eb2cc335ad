using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Storage;

namespace DalvoNo.Modules.Taches.Reglementation.Documents;

public static class SortiesFiche
{
    /// <summary>
    /// Dossier temporaire de l'application (sous <see cref="Path.GetTempPath"/>), créé au
    /// besoin. Purge « au mieux » des vieilles fiches (> 7 j) à chaque appel.
    /// </summary>
    public static string DossierTemporaire
    {
        get
        {
            // Every read of this property recomputes the folder, creates it if absent and runs the
            // purge, so callers pay for the purge each time they use it.
            string dossier = Path.Combine(Path.GetTempPath(), "DalvoNo", "fiches");
            Directory.CreateDirectory(dossier);
            try
            {
                // Age is judged by last write time. Any exception, such as a form still open
                // elsewhere, ends the purge for this call but never stops the folder path from
                // being returned.
                foreach (string vieux in Directory.GetFiles(dossier, "*.pdf").Where(f => File.GetLastWriteTime(f) < DateTime.Now.AddDays(-7)))
                    File.Delete(vieux);
            }
            catch { }
            return dossier;
        }
    }

    /// <summary>
    /// Écrit le PDF dans le dossier temporaire sous le nom donné (caractères interdits
    /// remplacés par « - ») ; si ce fichier est verrouillé, on retombe sur un nom horodaté.
    /// Renvoie le chemin utilisé.
    /// </summary>
    public static string EcrireTemporaire(byte[] pdf, string nomFichier)
    {
        // Every invalid file-name character becomes '-', so a name like "a/b" gives "a-b.pdf". The
        // name keeps its length and is never empty unless nomFichier is.
        string nom = new(nomFichier.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray());
        string chemin = Path.Combine(DossierTemporaire, nom + ".pdf");
        try
        {
            // Overwrites a previous form of the same name.
            File.WriteAllBytes(chemin, pdf);
        }
        catch (IOException)
        {
            // Fallback used when the first name is locked. The time stamp is to the second, so a
            // second lock within the same second throws out of this method.
            chemin = Path.Combine(DossierTemporaire, $"{nom}-{DateTime.Now:HHmmss}.pdf");
            File.WriteAllBytes(chemin, pdf);
        }
        return chemin;
    }

    /// <summary>Rastérise le PDF page par page (<c>Windows.Data.Pdf</c>) — pour l'aperçu intégré.</summary>
    /// <param name="echelle">pixels-image par point PDF.</param>
    public static async Task<List<BitmapSource>> PagesAsync(string cheminPdf, double echelle)
    {
        StorageFile fichier = await StorageFile.GetFileFromPathAsync(cheminPdf);
        Windows.Data.Pdf.PdfDocument doc = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(fichier);
        List<BitmapSource> pages = new();
        for (uint i = 0; i < doc.PageCount; i++)
        {
            using Windows.Data.Pdf.PdfPage page = doc.GetPage(i);
            using var flux = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            // Output size is points times echelle. For example, a 612×792 pt page at 2.0 becomes
            // 1224×1584 px.
            await page.RenderToStreamAsync(flux, new Windows.Data.Pdf.PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Round(page.Size.Width * echelle),
                DestinationHeight = (uint)Math.Round(page.Size.Height * echelle),
                BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
            });
            // Rewinds the stream after rendering so the copy below starts at the image data.
            flux.Seek(0);
            BitmapImage image = new();
            using Stream s = flux.AsStreamForRead();
            // Copied into a managed buffer because the WinRT stream is disposed at the end of each
            // iteration.
            MemoryStream ms = new();
            await s.CopyToAsync(ms);
            ms.Position = 0;
            image.BeginInit();
            // OnLoad decodes immediately, and Freeze makes the bitmap usable from other threads
            // after this async method.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = ms;
            image.EndInit();
            image.Freeze();
            pages.Add(image);
        }
        return pages;
    }

    /// <summary>
    /// Imprime les pages avec la boîte de dialogue d'impression WPF standard. L'orientation
    /// proposée suit <paramref name="paysage"/> ; chaque image est ajustée à la zone
    /// imprimable en gardant ses proportions.
    /// </summary>
    public static bool Imprimer(IReadOnlyList<BitmapSource> pages, bool paysage, string titre)
    {
        PrintDialog boite = new();
        boite.PrintTicket.PageOrientation = paysage ? System.Printing.PageOrientation.Landscape : System.Printing.PageOrientation.Portrait;
        // Returns false on cancel, before any page is built.
        if (boite.ShowDialog() != true) return false;
        double largeur = boite.PrintableAreaWidth, hauteur = boite.PrintableAreaHeight;
        // The printable area can still be reported in portrait, so this swap makes the width the
        // long side when landscape was asked for.
        if (paysage && hauteur > largeur) (largeur, hauteur) = (hauteur, largeur);
        FixedDocument doc = new();
        doc.DocumentPaginator.PageSize = new Size(largeur, hauteur);
        foreach (BitmapSource image in pages)
        {
            FixedPage page = new() { Width = largeur, Height = hauteur };
            // Uniform keeps proportions, so a portrait image on a landscape page gets margins, not
            // distortion.
            Image ctrl = new() { Source = image, Width = largeur, Height = hauteur, Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(ctrl, BitmapScalingMode.HighQuality);
            page.Children.Add(ctrl);
            PageContent content = new();
            ((IAddChild)content).AddChild(page);
            doc.Pages.Add(content);
        }
        boite.PrintDocument(doc.DocumentPaginator, titre);
        return true;
    }

    /// <summary>Ouvre le fichier dans le lecteur PDF par défaut.</summary>
    public static void OuvrirDansLeLecteur(string cheminPdf)
        => Process.Start(new ProcessStartInfo(cheminPdf) { UseShellExecute = true });

    /// <summary>Ouvre l'Explorateur sur le fichier (sélectionné).</summary>
    public static void MontrerDansExplorateur(string chemin)
        => Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{chemin}\"") { UseShellExecute = true });

    /// <summary>
    /// Partage système (le feuillet de partage Windows) — via l'API COM
    /// <c>IDataTransferManagerInterop</c> pour cibler la fenêtre. Renvoie faux si le
    /// partage n'a pas pu être ouvert.
    /// </summary>
    public static bool Partager(Window fenetre, string cheminPdf, string titre)
    {
        try
        {
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(fenetre).EnsureHandle();
            var interop = Windows.ApplicationModel.DataTransfer.DataTransferManager.As<IDataTransferManagerInterop>();
            // Interface id passed to GetForWindow. The returned pointer is wrapped as a
            // DataTransferManager, so the two must match.
            Guid iid = new(0xa5caee9b, 0x8708, 0x49d1, 0x8d, 0x36, 0x67, 0xd2, 0x5a, 0x8d, 0xa0, 0x0c);
            var transfert = WinRT.MarshalInterface<Windows.ApplicationModel.DataTransfer.DataTransferManager>.FromAbi(interop.GetForWindow(hwnd, ref iid));
            Windows.Foundation.TypedEventHandler<Windows.ApplicationModel.DataTransfer.DataTransferManager, Windows.ApplicationModel.DataTransfer.DataRequestedEventArgs>? gestionnaire = null;
            gestionnaire = async (s, e) =>
            {
                transfert.DataRequested -= gestionnaire;
                // The handler awaits, so the deferral keeps the request open. The finally block
                // completes it even if the file lookup fails.
                var deferral = e.Request.GetDeferral();
                try
                {
                    e.Request.Data.Properties.Title = titre;
                    e.Request.Data.Properties.Description = Path.GetFileName(cheminPdf);
                    StorageFile f = await StorageFile.GetFileFromPathAsync(cheminPdf);
                    e.Request.Data.SetStorageItems(new IStorageItem[] { f });
                }
                finally { deferral.Complete(); }
            };
            transfert.DataRequested += gestionnaire;
            interop.ShowShareUIForWindow(hwnd);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Met le PDF dans le presse-papiers (à coller en pièce jointe d'un courriel).</summary>
    public static void CopierLeFichier(string cheminPdf)
    {
        var liste = new System.Collections.Specialized.StringCollection();
        liste.Add(cheminPdf);
        Clipboard.SetFileDropList(liste);
    }

    /// <summary>
    /// COM dispatch uses declaration order, so these methods must stay in this order.
    /// </summary>
    [ComImport, Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDataTransferManagerInterop
    {
        IntPtr GetForWindow([In] IntPtr appWindow, [In] ref Guid riid);
        void ShowShareUIForWindow(IntPtr appWindow);
    }
}
