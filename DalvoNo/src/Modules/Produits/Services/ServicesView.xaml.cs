/*
 * Code-behind for a tab page that only builds its XAML-defined content.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Produits.Services;

public partial class ServicesView : TabItem
{
    public ServicesView()
    {
        InitializeComponent();
    }
}
