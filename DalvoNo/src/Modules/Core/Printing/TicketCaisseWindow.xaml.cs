using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Printing;

namespace DalvoNo.Modules.Core.Printing;

/// <summary>
/// Aperçu / impression du ticket de caisse. Le contenu est rendu dans une
/// largeur fixe de 256 pt (papier thermique) ; il est mesuré pour connaître
/// la hauteur réelle du ticket, puis placé sur une FixedPage d'un
/// FixedDocument affiché dans l'aperçu.
/// </summary>
public partial class TicketCaisseWindow : Window
{
    private const double PageWidth = 280;     // dimension papier
    private const double ContentWidth = 256;  // zone imprimable réelle
    private const double TopMargin = 8;
    private const double BottomFeed = 24;     // éjection papier en bas
    private double _pageHeight;

    public TicketCaisseWindow(TicketCaisseData data)
    {
        InitializeComponent();
        BuildDocument(data);
        // Une fois l'aperçu chargé, l'ajuster à la largeur du ticket.
        documentViewer.Loaded += delegate
        {
            DocumentViewer.FitToWidthCommand.Execute(this, documentViewer);
        };
    }

    private void BuildDocument(TicketCaisseData data)
    {
        var presenter = new ContentControl
        {
            Content = data,
            ContentTemplate = (DataTemplate)FindResource("TicketCaisseTemplate"),
            Width = ContentWidth   // verrouille le wrapping du texte
        };
        presenter.Measure(new System.Windows.Size(ContentWidth, double.PositiveInfinity));
        // The measured height is rounded up so the page is never shorter than the content; e.g.
        // 431.2 measured gives 432 + 8 + 24 = 464 pt.
        _pageHeight = Math.Ceiling(presenter.DesiredSize.Height) + TopMargin + BottomFeed;

        var page = new FixedPage
        {
            Width = PageWidth,
            Height = _pageHeight,
            Background = Brushes.White
        };
        // (280 - 256) / 2 = 12, so the content sits centred on the paper width.
        FixedPage.SetLeft(presenter, 12); // centré sur la largeur du papier
        FixedPage.SetTop(presenter, TopMargin);
        page.Children.Add(presenter);
        // Measure and arrange here, because the page is never placed in a visual tree before being
        // shown or printed.
        page.Measure(new System.Windows.Size(PageWidth, _pageHeight));
        page.Arrange(new Rect(0, 0, PageWidth, _pageHeight));
        page.UpdateLayout();

        var content = new PageContent();
        content.Child = page;

        var document = new FixedDocument();
        // The paginator page size must match the FixedPage, otherwise the viewer and printer fall
        // back to a default page size.
        document.DocumentPaginator.PageSize = new System.Windows.Size(PageWidth, _pageHeight);
        document.Pages.Add(content);

        documentViewer.Document = document;
    }

    // L'impression passe par la commande d'impression du DocumentViewer.
    // On force la taille du papier à celle du ticket pour éviter le format A4.
    private void CanExecutePrintHandler(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = true;
        e.Handled = true;
    }

    private void ExecutePrintHandler(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
        var dialog = new PrintDialog();
        // When no ticket printer is resolved, the dialog keeps its default queue.
        var queue = PrinterResolver.TicketPrinter();
        if (queue is not null)
            dialog.PrintQueue = queue;
        if (dialog.ShowDialog() == true)
        {
            // Set after the dialog closes so the user's choices in the dialog cannot replace the
            // ticket-sized media.
            dialog.PrintTicket.PageMediaSize = new PageMediaSize(PageWidth, _pageHeight);
            var source = documentViewer.Document;
            if (source is not null)
                dialog.PrintDocument(source.DocumentPaginator, "Ticket de caisse");
        }
        e.Handled = true;
    }
}
