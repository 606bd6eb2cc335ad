using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.RepartitionAchats
{
    /// <summary>
    /// Onglet « Achats » du bloc d'analyse — répartition des achats de la période.
    /// </summary>
    public partial class RepartitionAchatsView : TabItem
    {
        /// <summary>
        /// All content is in the XAML; this only loads it.
        /// </summary>
        public RepartitionAchatsView() { InitializeComponent(); }
    }
}
