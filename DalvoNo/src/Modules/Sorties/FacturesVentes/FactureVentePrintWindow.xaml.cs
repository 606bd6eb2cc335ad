using System.Windows;
using DalvoNo.Modules.Core.Printing;

namespace DalvoNo.Modules.Sorties.FacturesVentes;

/// <summary>
/// Fenêtre modale A4 de la facture de vente. Le DataContext est un
/// <see cref="FactureVentePrintData"/> — transmis par le
/// <see cref="IFactureVentePrintService"/>. Impression directe via PrintDialog.
/// </summary>
public partial class FactureVentePrintWindow : Window
{
    public FactureVentePrintWindow()
    {
        InitializeComponent();
    }

    private void PrintClick(object sender, RoutedEventArgs e)
    {
        // Dialogue d'impression système, présélectionné sur l'imprimante A4
        // lorsqu'elle est connue.
        var dlg = new System.Windows.Controls.PrintDialog();
        var a4 = PrinterResolver.A4Printer();
        if (a4 is not null) dlg.PrintQueue = a4;
        // Cancelling the dialog leaves the ticket and the layout unchanged.
        if (dlg.ShowDialog() != true) return;

        // A4 = 210 × 297 mm = 793.7 × 1122.5 px (96 dpi)
        dlg.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4);
        dlg.PrintTicket.PageOrientation = System.Printing.PageOrientation.Portrait;

        // Layout A4 — force la feuille au format physique 210mm × 297mm (96dpi)
        // avant l'impression.
        invoicePanel.Measure(new Size(793.7, 1122.5));
        invoicePanel.Arrange(new Rect(new Point(0, 0), new Size(793.7, 1122.5)));

        dlg.PrintVisual(invoicePanel,
            $"Facture {(DataContext as FactureVentePrintData)?.NumeroFacture}");
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();
}
