using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;
using DalvoNo.Core.Security.Services;
using DalvoNo.Core.UI.Grid;

namespace DalvoNo.Modules.Statistiques.Employes
{
    public partial class FichePerfEmployeView : TabItem
    {
        public FichePerfEmployeView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Retire la colonne des marges de la grille des catégories pour un utilisateur
        /// qui n'a pas le droit <c>Marges/Read</c>.
        /// </summary>
        private void CategoriesGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // The columns are removed when the grid loads, and the user's right is read again on
            // every load.
            if (!(sender is SpDataGrid grid)) return;
            if (ContainerLocator.Container.Resolve<ISecurityService>().CanExecute("Marges", "Read")) return;
            // When the column is absent nothing happens, so running this more than once is
            // harmless.
            var col = grid.Columns.FirstOrDefault(c => c.MappingName == "Marge");
            if (col != null) grid.Columns.Remove(col);
        }
    }
}
