/*
 * Builds a preparation label as a one-page fixed document, shows it in the viewer and prints it on
 * request. Each DataContext change rebuilds the page and replaces the viewer's document. Printing
 * sends whatever document the viewer currently holds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace DalvoNo.Modules.Core.Printing
{
    public partial class PreparationLabelWindow : Window
    {
        public PreparationLabelWindow()
        {
            InitializeComponent();
            // The service sets the PreparationLabelData DataContext after construction; the label
            // is built from it then.
            DataContextChanged += (_, _) => BuildDocument();
            documentViewer.Loaded += (_, _) =>
            {
                DocumentViewer.FitToWidthCommand.Execute(this, documentViewer);
            };
        }

        /// <summary>
        /// Print stays enabled even before any document exists; the execute handler checks for a
        /// null document.
        /// </summary>
        private void CanExecutePrintHandler(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// 96 device-independent pixels per inch divided by 2.54 cm per inch; for example, 7 cm
        /// gives about 264.6 px.
        /// </summary>
        private static double CmToPixels(double cm) => cm * 37.79527559055118;

        /// <summary>
        /// Renders PreparationLabelTemplate over the data on a single FixedPage 7 cm wide, as high
        /// as its content, as TicketCaisseWindow does with the till ticket.
        /// </summary>
        private void BuildDocument()
        {
            // The 0.3 cm margin is about 11.3 px on each side, which leaves about 241.9 px of
            // content width.
            double largeur = CmToPixels(7), marge = CmToPixels(0.3);
            var presenter = new ContentControl
            {
                Content = DataContext,
                ContentTemplate = (DataTemplate)FindResource("PreparationLabelTemplate"),
                Width = largeur - 2 * marge
            };
            // Infinite height lets the template report its natural height at the fixed width.
            presenter.Measure(new System.Windows.Size(presenter.Width, double.PositiveInfinity));
            // Rounded up so the content isn't clipped; for example, a 150.2 px measure gives 151 +
            // 22.7 ≈ 173.7 px.
            double hauteur = System.Math.Ceiling(presenter.DesiredSize.Height) + 2 * marge;

            var page = new FixedPage { Width = largeur, Height = hauteur, Background = Brushes.White };
            FixedPage.SetLeft(presenter, marge);
            FixedPage.SetTop(presenter, marge);
            page.Children.Add(presenter);
            page.Measure(new System.Windows.Size(largeur, hauteur));
            page.Arrange(new Rect(0, 0, largeur, hauteur));
            page.UpdateLayout();

            var document = new FixedDocument();
            document.DocumentPaginator.PageSize = new System.Windows.Size(largeur, hauteur);
            document.Pages.Add(new PageContent { Child = page });
            documentViewer.Document = document;
        }

        private void ExecutePrintHandler(object sender, ExecutedRoutedEventArgs e)
        {
            var dialog = new System.Windows.Controls.PrintDialog();

            var printer = PrinterResolver.PreparationsPrinter();
            // A null resolution leaves the dialog's own default queue.
            if (printer != null) dialog.PrintQueue = printer;

            // ShowDialog returns bool?; cancelling or closing yields false or null, and nothing
            // prints.
            if (dialog.ShowDialog() == true)
            {
                var src = documentViewer.Document;
                if (src != null)
                    dialog.PrintDocument(src.DocumentPaginator, "Étiquette préparation");
            }

            e.Handled = true;
        }
    }
}
