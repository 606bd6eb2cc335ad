/*
 * Code-behind of the partner balances control; it only loads its XAML.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.Echanges.Soldes;

public partial class SoldesEchangesView : UserControl
{
    public SoldesEchangesView()
    {
        InitializeComponent();
    }
}
