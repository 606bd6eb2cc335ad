using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.ProduitsPerimes;

/// <summary>
/// Interaction logic for ProduitsPerimesAperçuDialogView.xaml
/// </summary>
public partial class ProduitsPerimesAperçuDialogView : UserControl
{
    /// <summary>
    /// Preview dialog for an expired-product exit.
    /// </summary>
    public ProduitsPerimesAperçuDialogView()
    {
        InitializeComponent();
    }
}
