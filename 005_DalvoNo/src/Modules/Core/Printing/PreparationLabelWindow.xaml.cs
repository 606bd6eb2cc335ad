using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalvoNo.Modules.Core.Printing
{
    public partial class PreparationLabelWindow : Window
    {
        public PreparationLabelWindow()
        {
            InitializeComponent();
            // Fit-to-width is applied once the viewer is loaded. Before that, the command has no
            // layout to act on.
            documentViewer.Loaded += (_, _) =>
            {
                DocumentViewer.FitToWidthCommand.Execute(this, documentViewer);
            };
        }

        private void CanExecutePrintHandler(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        private static double CmToPixels(double cm) => cm * 37.79527559055118;

        private void ExecutePrintHandler(object sender, ExecutedRoutedEventArgs e)
        {
            var dialog = new System.Windows.Controls.PrintDialog();

            var printer = PrinterResolver.PreparationsPrinter();
            // The system print dialog is still shown, and the user may change the preselected
            // printer or cancel.
            if (printer != null) dialog.PrintQueue = printer;

            if (dialog.ShowDialog() == true)
            {
                var src = documentViewer.Document as System.Windows.Documents.IDocumentPaginatorSource;
                if (src != null)
                    dialog.PrintDocument(src.DocumentPaginator, "Étiquette préparation");
            }

            e.Handled = true;
        }
    }
}
