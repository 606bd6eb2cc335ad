using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.Tresorerie
{
    /// <summary>
    /// Tableau de bord "Trésorerie & caisse" : flux de caisse,
    /// écarts de session par clôture et agrégés par employé, sur la fenêtre du
    /// filtre global. Navigation : RequestNavigate("TabRegion", "TresorerieDashboardView").
    /// </summary>
    public partial class TresorerieDashboardView : TabItem
    {
        public TresorerieDashboardView()
        {
            // Code-behind holds no logic; data and commands come from
            // TresorerieDashboardViewModel.
            InitializeComponent();
        }
    }
}
