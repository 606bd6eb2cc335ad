/*
 * Code-behind of the received-exchange tab item; it only loads its XAML.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.Echanges.Recus;

public partial class EchangeRecuView : TabItem
{
    public EchangeRecuView()
    {
        InitializeComponent();
    }
}
