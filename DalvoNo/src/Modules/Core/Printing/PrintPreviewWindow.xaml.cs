using System;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.Stock.Etiquettes;

namespace DalvoNo.Modules.Core.Printing;

/// <summary>
/// Fenêtre d'aperçu et d'impression des étiquettes code-barres.
/// </summary>
public partial class PrintPreviewWindow : Window
{
    /// <summary>
    /// Initialise la fenêtre d’aperçu d’impression.
    /// 
    /// Fonctionnement :
    ///     • Ajuste le document à la largeur au chargement grâce à <see cref="DocumentViewer_Loaded"/>.
    ///     • Permet à l’utilisateur d’ouvrir la boîte de dialogue d’impression avec <see cref="ExecutePrintHandler"/>.
    /// </summary>
    public PrintPreviewWindow()
    {
        InitializeComponent();
        documentViewer.Loaded += DocumentViewer_Loaded;
        // The named elements only exist after InitializeComponent, so the settings must be applied
        // after it.
        AppliquerParametresEtiquette();
    }

    /// <summary>
    /// Adapte la mise en page de l'étiquette d'après les réglages de la pharmacie
    /// — alignement du nom, masquage du nom de l'officine, modèle « Compact ».
    /// </summary>
    private void AppliquerParametresEtiquette()
    {
        // With no settings loaded, the label keeps the layout defined in the XAML.
        ParametreSet? parametres = ParametresCache.Current;
        if (parametres is null)
        {
            return;
        }

        // « Aligner à gauche »
        if (parametres.AlignerNomEtiquetteGauche)
        {
            CadreNom.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        }

        // « Masquer la ligne du nom de l'officine »
        if (parametres.MasquerNomOfficineEtiquette)
        {
            LigneOfficine.Visibility = Visibility.Collapsed;
        }

        // Modèle « Compact » : on retire le cartouche séquence et on allège les textes secondaires
        if (parametres.ModeleEtiquette == ModeleEtiquette.Compact)
        {
            // The Compact model turns the black sequence badge into plain black text, so the
            // background and the text colour are changed together.
            BadgeSequence.Background = Brushes.Transparent;
            BadgeSequence.MinWidth = 0;
            TexteSequence.Foreground = Brushes.Black;
            TexteSequence.FontSize = 9;
            TexteSequence.FontWeight = FontWeights.SemiBold;
        }
    }

    /// <summary>
    /// Applique les champs supplémentaires de l'étiquette — appelé par le service d'impression.
    /// </summary>
    public void AppliquerChampsEnPlus(string codeBarre)
    {
        // A null cache falls back to Aucun, so nothing on the label changes.
        ChampsEtiquette champs = ParametresCache.Current?.ChampsEtiquette ?? ChampsEtiquette.Aucun;
        if (champs == ChampsEtiquette.Aucun)
        {
            return;
        }

        AppliquerChampsEnPlus(champs, EtiquetteLotInfos.Lire(codeBarre, champs));
    }

    /// <summary>
    /// The infos may be null; the single-line flag still applies, and the expiry can still move
    /// into the bands when the full-date flag is set.
    /// </summary>
    internal void AppliquerChampsEnPlus(ChampsEtiquette champs, EtiquetteLotInfos? infos)
    {
        // —— Le nom sur une seule ligne : il est simplement réduit pour tenir
        if (champs.HasFlag(ChampsEtiquette.NomSurUneLigne))
        {
            LigneNom.TextWrapping = TextWrapping.NoWrap;
            // With no width limit and no wrapping, the name stays on one line and the DownOnly
            // Viewbox shrinks it to fit the label.
            LigneNom.MaxWidth = double.PositiveInfinity;
        }

        // —— La valeur saisie s'affiche à côté du nom de l'officine
        string? saisie = infos?.TexteSaisie(champs);
        if (!string.IsNullOrEmpty(saisie))
        {
            TexteSaisie.Text = saisie;
            TexteSaisie.Visibility = Visibility.Visible;
            // le nom de l'officine se range à gauche et laisse la place à la valeur saisie
            LigneOfficine.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            LigneOfficine.TextAlignment = TextAlignment.Left;
            // Keeps the pharmacy name in the left part of the 151.18 px label, leaving the right
            // side to the entered value.
            LigneOfficine.MaxWidth = 78;
        }

        // —— Les bandes
        System.Collections.Generic.IReadOnlyList<string>? bandes = infos?.Bandes(champs);
        bool completeExp = champs.HasFlag(ChampsEtiquette.PeremptionComplete);
        // With no bands and no full-date flag, the plain expiry text stays visible and the bands
        // frame stays hidden.
        if ((bandes is null || bandes.Count == 0) && !completeExp)
        {
            return;
        }

        TexteExpiration.Visibility = Visibility.Collapsed;          // l'expiration passe dans les bandes
        CadreBandes.Visibility = Visibility.Visible;
        // The binding resolves "Expiration" against the window's DataContext and shows either the
        // full day/month/year date or month/year only.
        BandeExpiration.SetBinding(TextBlock.TextProperty,
            new System.Windows.Data.Binding("Expiration") { StringFormat = completeExp ? "Exp: {0:dd/MM/yyyy}" : "{0:MM/yyyy}" });

        // 0 bande → expiration en taille normale ; sinon elle est réduite pour laisser la place aux bandes
        BandeExpiration.FontSize = (bandes?.Count ?? 0) == 0 ? 9 : 6.5;
        // The line height is the font size plus half a point, for example 6.5 gives 7 and 9 gives
        // 9.5, to keep the stacked lines tight.
        BandeExpiration.LineHeight = BandeExpiration.FontSize + 0.5;

        // At most two bands are shown; any further entries in the list are ignored.
        Bande1.Text = (bandes?.Count ?? 0) > 0 ? bandes![0] : string.Empty;
        Bande1.Visibility = (bandes?.Count ?? 0) > 0 ? Visibility.Visible : Visibility.Collapsed;

        Bande2.Text = (bandes?.Count ?? 0) > 1 ? bandes![1] : string.Empty;
        Bande2.Visibility = (bandes?.Count ?? 0) > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Nom de l'officine à afficher en haut sur le modèle d'impression.
    /// </summary>
    public string NomOfficine { set => LigneOfficine.Text = value ?? string.Empty; }

    /// <summary>
    /// Gère le chargement du DocumentViewer pour ajuster la vue à la largeur
    /// </summary>
    /// <param name="sender">Source de l'événement</param>
    /// <param name="e">Arguments de l'événement</param>
    private void DocumentViewer_Loaded(object sender, RoutedEventArgs e)
    {
        // Scales the small label so it fills the viewer's width on opening.
        DocumentViewer.FitToWidthCommand.Execute(this, documentViewer);
    }

    private void CanExecutePrintHandler(object sender, CanExecuteRoutedEventArgs e)
    {
        // Printing is always allowed, and marking the event handled stops the viewer's own print
        // handling.
        e.CanExecute = true;
        e.Handled = true;
    }

    public static PrintQueue? GetPrinterByName(string printerName)
    {
        using var server = new LocalPrintServer();

        // Names are matched without regard to case; the result is null when no queue matches.
        return server.GetPrintQueues().FirstOrDefault(pq =>
            pq.Name.Equals(printerName, StringComparison.OrdinalIgnoreCase));
    }

    // 1 inch = 96 px => 1 cm = 96 / 2.54 px
    static double CmToPixels(double cm)
    {
        // 4 cm gives about 151.18 px and 2 cm about 75.59 px, the same size as the FixedPage.
        return cm * (96 / 2.54);
    }

    private void ExecutePrintHandler(object sender, ExecutedRoutedEventArgs e)
    {
        var printDialog = new System.Windows.Controls.PrintDialog();

        // On sélectionne l'imprimante étiquette enregistrée avant d'ouvrir la boîte de dialogue.
        printDialog.PrintQueue = PrinterResolver.BarcodePrinter();

        PrintTicket ticket = printDialog.PrintTicket;
        ticket.PageMediaSize = new PageMediaSize(CmToPixels(4), CmToPixels(2));

        // Une copie par unité demandée, au moins une.
        int qte = System.Math.Max(1, (int)((DataContext as IPrintableBarcodeTicket)?.Qte ?? 1m));

        ticket.CopyCount = qte;

        if (printDialog.ShowDialog() == true)
        {
            var document = documentViewer.Document;

            if (document != null)
            {
                // The copy count is read again from the dialog because the user may change it
                // there; it is never below 1.
                PrintPreviewService.ImprimerEtiquettes(printDialog.PrintQueue, document.DocumentPaginator, System.Math.Max(1, printDialog.PrintTicket?.CopyCount ?? 1));
            }
            else
            {
                MessageBox.Show("Aucun document à imprimer.",
                                "Erreur",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
        }

        e.Handled = true;
    }
}
