using DalvoNo.Core.UI.Grid;
using System.Linq;
using System.Windows;

namespace DalvoNo.Modules.Stock.LigneEntrees
{
    /// <summary>
    /// Retire les colonnes du bonus (« Type bonus » + « Valeur bonus ») des grilles où il est
    /// désactivé. Les valeurs des lignes restent intactes.
    /// </summary>
    public static class ColonnesBonus
    {
        public const string EnTeteType = "Type bonus";
        public const string EnTeteValeur = "Valeur bonus";

        /// <summary>« true » (défaut) = colonnes visibles ; « false » = retirées.</summary>
        public static readonly DependencyProperty VisiblesProperty =
            DependencyProperty.RegisterAttached("Visibles", typeof(bool), typeof(ColonnesBonus), new PropertyMetadata(true,
                (d, e) => Appliquer(d as SpDataGrid, (bool)e.NewValue)));

        public static bool GetVisibles(DependencyObject d) => (bool)d.GetValue(VisiblesProperty);
        public static void SetVisibles(DependencyObject d, bool value) => d.SetValue(VisiblesProperty, value);

        private static void Appliquer(SpDataGrid? grille, bool visibles)
        {
            // Only removal is done here; switching back to true does not restore columns already
            // removed.
            if (grille == null || visibles)
                return;

            // Des colonnes peuvent être ajoutées au chargement : on retire donc tout de suite,
            // puis de nouveau au premier chargement.
            Retirer(grille);
            // Columns can be added while the grid loads, so removal is repeated once on the first
            // Loaded.
            if (!grille.IsLoaded)
                grille.Loaded += AuChargement;
        }

        private static void AuChargement(object sender, RoutedEventArgs e)
        {
            var grille = (SpDataGrid)sender;
            // Detached first so the handler runs only once per grid even if Loaded fires again.
            grille.Loaded -= AuChargement;
            // Re-read in case the value was set back to true before the grid loaded.
            if (!GetVisibles(grille))
                Retirer(grille);
        }

        private static void Retirer(SpDataGrid grille)
        {
            // Copied to a list first because removing from Columns while enumerating it would
            // throw.
            foreach (var colonne in grille.Columns.Where(c => c.HeaderText is EnTeteType or EnTeteValeur).ToList())
                grille.Columns.Remove(colonne);
        }
    }
}
