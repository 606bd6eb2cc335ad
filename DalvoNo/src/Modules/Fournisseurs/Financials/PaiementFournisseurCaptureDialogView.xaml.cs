/*
 * Code-behind of the payment-receipt capture dialog; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Fournisseurs.Financials;

public partial class PaiementFournisseurCaptureDialogView : UserControl
{
    public PaiementFournisseurCaptureDialogView()
        => InitializeComponent();
}
