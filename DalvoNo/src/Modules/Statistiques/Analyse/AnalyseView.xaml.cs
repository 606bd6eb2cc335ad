/*
 * Code-behind for the Analyse tab: it loads the component's XAML from its relative pack URI into
 * this TabItem when the tab is created.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.Analyse
{
    public partial class AnalyseView : TabItem
    {
        public AnalyseView()
        {
            global::System.Uri resourceLocater = new("/DalvoNo;component/modules/statistiques/analyse/analyseview.xaml", global::System.UriKind.Relative);
            global::System.Windows.Application.LoadComponent(this, resourceLocater);
        }
    }
}
