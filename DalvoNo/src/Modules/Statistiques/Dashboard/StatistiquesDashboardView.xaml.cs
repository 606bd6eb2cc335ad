/*
 * Code-behind for a dashboard tab; its constructor only loads the XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.Dashboard;

public partial class StatistiquesDashboardView : TabItem
{
    public StatistiquesDashboardView()
    {
        InitializeComponent();
    }
}
