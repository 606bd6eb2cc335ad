using System;
using System.Linq;
using System.Printing;
using System.Windows;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Core.Printing;

/// <summary>
/// Aperçu et impression d'étiquettes code-barres. Le nom d'officine affiché
/// sur l'étiquette vient de la base.
/// </summary>
public class PrintPreviewService : IPrintPreviewService
{
    private readonly Repository<OfficineSet> _officineRepository;

    // Plafond d'étiquettes envoyées par impression.
    private const int MaxQuantiteParImpression = 300;

    public PrintPreviewService(Repository<OfficineSet> officineRepository)
    {
        _officineRepository = officineRepository;
    }

    /// <summary>
    /// Trouve l'imprimante correspondant au nom donné
    /// </summary>
    public static PrintQueue? GetPrinterByName(string printerName)
    {
        using var server = new LocalPrintServer();
        return server.GetPrintQueues().FirstOrDefault(pq =>
            pq.Name.Equals(printerName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Convertit des centimètres en pixels
    /// </summary>
    private static double CmToPixels(double cm) => cm * 37.79527559055118;

    /// <summary>
    /// Envoi silencieux vers l'imprimante d'étiquettes code-barres
    /// </summary>
    public void SendToPrinter(IPrintableBarcodeTicket printableBarcodeTicket, string printerName)
    {
        try
        {
            // Nombre d'étiquettes souhaité
            int nbExemplaires = (int)printableBarcodeTicket.Qte;
            // Example: a quantity of 0, a negative quantity or a fractional 0.7 truncated to 0
            // still prints one label.
            if (nbExemplaires <= 0) nbExemplaires = 1;

            // Crée la fenêtre d'impression en mémoire
            var printWindow = new PrintPreviewWindow
            {
                DataContext = printableBarcodeTicket,
                NomOfficine = NomOfficine()
            };
            try
            {
                printWindow.AppliquerChampsEnPlus(printableBarcodeTicket.CodeBarre);

                var documentSource =
                    printWindow.documentViewer.Document;

                if (documentSource != null)
                {
                    // The barcode printer comes from the resolver, so the printerName argument is not
                    // used for routing.
                    ImprimerEtiquettes(PrinterResolver.BarcodePrinter(), documentSource.DocumentPaginator, nbExemplaires);
                }
            }
            finally
            {
                printWindow.Close();
            }
        }
        catch (Exception ex)
        {
            SignalerImpressionIndisponible(ex);
        }
    }

    /// <summary>
    /// Aperçu de l’impression
    /// </summary>
    public void Show(IPrintableBarcodeTicket printableBarcodeTicket, string windowTitle)
    {
        try
        {
            var printWindow = new PrintPreviewWindow
            {
                Title = windowTitle,
                DataContext = printableBarcodeTicket,
                NomOfficine = NomOfficine()
            };
            printWindow.AppliquerChampsEnPlus(printableBarcodeTicket.CodeBarre);
            printWindow.ShowDialog();
        }
        catch (Exception ex)
        {
            SignalerImpressionIndisponible(ex);
        }
    }

    /// <summary>
    /// Nom de l'officine, lu une seule fois depuis la base (repli : « Pharmacie »)
    /// </summary>
    private string NomOfficine()
    {
        // The name is read from the database at most once per instance, even after a failure,
        // which leaves the "Pharmacie" fallback in place.
        if (_nomCharge) return _nomOfficine;
        _nomCharge = true;
        try
        {
            var all = _officineRepository.GetAll();
            var officine = all?.FirstOrDefault();
            _nomOfficine = string.IsNullOrWhiteSpace(officine?.NomOfficine) ? "Pharmacie" : officine!.NomOfficine;
        }
        catch
        {
            _nomOfficine = "Pharmacie";
        }
        return _nomOfficine;
    }
    private string _nomOfficine = "Pharmacie";
    private bool _nomCharge;

    /// <summary>
    /// Impression des étiquettes code-barres sur la queue donnée, taille
    /// d'étiquette 4 x 2 cm portée par le PrintTicket.
    /// </summary>
    internal static void ImprimerEtiquettes(PrintQueue queue, System.Windows.Documents.DocumentPaginator paginator, int exemplaires)
    {
        var printDialog = new System.Windows.Controls.PrintDialog { PrintQueue = queue };
        var ticket = printDialog.PrintTicket;
        // CmToPixels uses 96 DIP per inch divided by 2.54. Example: 4 × 2 cm gives about 151.2 ×
        // 75.6 units.
        ticket.PageMediaSize = new PageMediaSize(CmToPixels(4), CmToPixels(2));
        ImprimerExemplaires(printDialog, ticket, paginator, exemplaires);
    }

    /// <summary>
    /// Nombre d'exemplaires accepté par une tâche d'impression : nombre maximal de
    /// copies annoncé par l'imprimante, au moins 1 (1 en cas d'erreur).
    /// </summary>
    private static int ExemplairesParTache(PrintQueue? queue)
    {
        try
        {
            var max = queue?.GetPrintCapabilities()?.MaxCopyCount ?? 1;
            // A printer reporting 0 or less still gets one copy per job.
            return Math.Max(1, max);
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Envoi des exemplaires demandés par tâches de <see cref="ExemplairesParTache"/>
    /// copies au plus, sans dépasser <see cref="MaxQuantiteParImpression"/> : au-delà,
    /// un message explicite le dit plutôt qu'une coupure silencieuse.
    /// </summary>
    internal static void ImprimerExemplaires(System.Windows.Controls.PrintDialog printDialog, System.Printing.PrintTicket ticket,
        System.Windows.Documents.DocumentPaginator paginator, int exemplaires)
    {
        int parTache = ExemplairesParTache(printDialog.PrintQueue);
        // Example: 750 requested copies with MaxCopyCount 100 are capped to 300 and sent as three
        // jobs of 100, followed by the truncation message.
        int restant = Math.Max(1, exemplaires);
        bool tronque = restant > MaxQuantiteParImpression;
        if (tronque)
        {
            restant = MaxQuantiteParImpression;
        }
        while (restant > 0)
        {
            int lot = Math.Min(restant, parTache);
            // CopyCount is set on the dialog's own ticket before each job, so the last job can
            // carry a smaller batch.
            ticket.CopyCount = lot;
            printDialog.PrintDocument(paginator, "Étiquette code-barres");
            restant -= lot;
        }

        if (tronque)
        {
            MessageBox.Show(
                $"La quantité demandée dépasse {MaxQuantiteParImpression} étiquettes : " +
                $"{MaxQuantiteParImpression} ont été envoyées à l'imprimante. " +
                "Vérifiez la quantité de la ligne si ce n'est pas voulu.",
                "Étiquettes", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Panne d'impression : un message dit quoi vérifier au lieu d'un échec silencieux.
    /// </summary>
    internal static void SignalerImpressionIndisponible(Exception ex)
    {
        MessageBox.Show(
            "L'impression d'étiquettes est indisponible sur ce poste (composant d'impression en erreur). " +
            "Vérifiez l'imprimante et les mises à jour Windows/.NET, puis réessayez.",
            "Impression indisponible", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
