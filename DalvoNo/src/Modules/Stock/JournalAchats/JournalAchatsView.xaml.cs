/*
 * Code-behind for the purchase journal tab. When either grid loads, its discount column is removed
 * if the current user lacks read permission on RemiseFournisseur. Dispose disposes the data
 * context when it is disposable and then starts a garbage collection on a background task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;

namespace DalvoNo.Modules.Stock.JournalAchats
{
    public partial class JournalAchatsView : TabItem, IDisposable
    {
        public JournalAchatsView()
        {
            InitializeComponent();
        }

        // Sans droit de lecture sur la remise fournisseur, la colonne se retire.
        private static void RetirerColonneRemise(object sender, string mappingName)
        {
            if (sender is not DalvoNo.Core.UI.Grid.SpDataGrid grille) return;
            // The security service is resolved from the global Prism container on each call; if
            // permission is granted, the column stays.
            if (Prism.Ioc.ContainerLocator.Container.Resolve<DalvoNo.Core.Security.Services.ISecurityService>().CanExecute("RemiseFournisseur", "Read"))
                return;
            var colonne = grille.Columns.FirstOrDefault(c => c.MappingName == mappingName);
            // A grid with no column of that mapping name is left unchanged.
            if (colonne is not null) grille.Columns.Remove(colonne);
        }

        private void JournalGrid_Loaded(object sender, RoutedEventArgs e)
            => RetirerColonneRemise(sender, nameof(JournalAchatRow.TotalRemise));

        private void LignesEntreeGrid_Loaded(object sender, RoutedEventArgs e)
            => RetirerColonneRemise(sender, "Remise");

        public void Dispose()
        {
            if (DataContext is IDisposable d)
                d.Dispose();
            GC.SuppressFinalize(this);
            Task.Run(GC.Collect);
        }
    }
}
