/*
 * Code-behind for a WPF tab; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.Produits.Medicaments;

public partial class MedicamentsView : TabItem
{
    public MedicamentsView()
    {
        InitializeComponent();
    }
}
