/*
 * Code-behind of the exchanges tab; it only loads its XAML.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.Echanges;

public partial class EchangesView : TabItem
{
    public EchangesView()
    {
        InitializeComponent();
    }
}
