/*
 * Code-behind for the timetable tab; it only initializes the XAML-defined content.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Employes.EmploiDuTemps
{
    public partial class EmploiDuTempsView : TabItem
    {
        public EmploiDuTempsView()
        {
            InitializeComponent();
        }
    }
}
