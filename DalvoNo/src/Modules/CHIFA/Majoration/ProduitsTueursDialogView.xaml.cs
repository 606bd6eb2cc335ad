using System.Windows.Controls;

namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>
/// Fenêtre « Produits tueurs en agrément ».
/// </summary>
public partial class ProduitsTueursDialogView : UserControl
{
    /// <summary>
    /// Code-behind only: the logic lives in ProduitsTueursDialogViewModel.
    /// </summary>
    public ProduitsTueursDialogView() => InitializeComponent();
}
