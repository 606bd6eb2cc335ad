/*
 * Code-behind for the discrepancy banner control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.JournalAchats;

public partial class EnTetesDiscordantsBandeau : UserControl
{
    public EnTetesDiscordantsBandeau() => InitializeComponent();
}
