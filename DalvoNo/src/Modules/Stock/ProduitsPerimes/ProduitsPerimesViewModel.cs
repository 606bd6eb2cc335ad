/*
 * Drives the screen that records an expired-products removal, built on the shared removal base
 * with a header entity and its lines. The constructor turns off returns, manual adds, the
 * expired-sale block and interaction checks on the line editor. It also gates validation behind a
 * critical-action check and opens a new removal at once. ChargerLotsPerimesCommand fetches expired
 * lots and adds one line per lot not already listed, at the lot's full quantity. The static
 * AppCommand opens the journal tab.
 */
using Prism.Commands;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Sorties;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Modules.Stock.LigneEntrees;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Stock.ProduitsPerimes
{
    [SecureResource(nameof(ProduitsPerimes))]
    public class ProduitsPerimesViewModel : SortieEntityViewModel<Models.SortieProduitsPerimesSet, Models.LigneSortieSet>
    {
        private readonly LigneEntreeRepository _ligneEntreeRepository;

        public ICommand ChargerLotsPerimesCommand { get; }

        public ProduitsPerimesViewModel(
            Repository<Models.SortieProduitsPerimesSet> repository,
            Repository<Models.LigneSortieSet> ligneSortieRepository,
            LigneSortieViewModel<Models.LigneSortieSet> ligneSortieViewModel,
            LigneEntreeRepository ligneEntreeRepository,
            ICriticalActionGate criticalActionGate,
            DalvoNo.Core.Abstractions.IForeignKeyCacheService foreignKeyCacheService)
            // The removal stays after its save: the handler below starts the next one.
            : base(repository, ligneSortieRepository, ligneSortieViewModel, foreignKeyCacheService, keepEntityForModification: true)
        {
            _ligneEntreeRepository = ligneEntreeRepository;

            // Wraps the base validate command so it first passes the gate under the
            // "ProduitsPerimes" and "Create" pair.
            ValiderCommand = criticalActionGate.Gated(
                ValiderCommand, "ProduitsPerimes", "Create");

            LigneSortieViewModel.HasRetour = false;
            LigneSortieViewModel.HasManualAdd = false;
            LigneSortieViewModel.BloquerVentePerime = false;
            LigneSortieViewModel.VerifierInteractions = false;

            // The removal date is stamped when validation runs, overwriting whatever the form
            // held.
            BeforeValiderNouveau += (_, _) => Entity.Date = DateTime.Now;
            // The next removal starts empty, its lines emptied once the new Entity is in place.
            AfterValiderNouveau += (_, _) => { NouveauAction(); LigneSortieViewModel.ProjectedEntities.Clear(); };

            ChargerLotsPerimesCommand = new AppCommand(async () =>
            {
                await ChargerLotsPerimesAsync();
            })
            {
                ToolTip = "Charge automatiquement tous les lots périmés en stock dans la sortie"
            };

            // Starts a new removal so the screen is ready for input as soon as it is shown.
            NouveauCommand.Execute();
        }

        private async Task ChargerLotsPerimesAsync()
        {
            var lots = await _ligneEntreeRepository.GetLotsPerimesAsync();

            // A null or empty result shows an information box and leaves the lines unchanged.
            if (lots == null || !lots.Any())
            {
                MessageBox.Show(
                    "Aucun lot périmé trouvé en stock.",
                    "Information",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Entry-line ids already listed; a lot whose Id is in this set is skipped, so running
            // the command twice adds no second line for it.
            var existingIds = LigneSortieViewModel.ProjectedEntities
                .OfType<Models.LigneSortieSet>()
                .Select(l => l.LigneEntreesId)
                .ToHashSet();

            foreach (var lot in lots)
            {
                if (!existingIds.Contains(lot.Id))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        LigneSortieViewModel.AddLigneSortie(lot);
                        // The line just added is found as the last one pointing to this lot, and
                        // its quantity is set to the whole lot; if none is found the quantity
                        // stays as added.
                        var nouvelleLigne = LigneSortieViewModel.ProjectedEntities
                            .OfType<Models.LigneSortieSet>()
                            .LastOrDefault(l => l.LigneEntreesId == lot.Id);
                        if (nouvelleLigne is not null)
                            nouvelleLigne.Qte = lot.Qte;
                    });
                }
            }
        }

        public static AppCommand AppCommand { get; set; } = new AppCommand(async () =>
        {
            await AppCommandAction();
        })
        {
            Caption = "Produits périmés",
            Icon1Path = "pack://application:,,,/Ressources/Icons/ProduitsPermesSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/ProduitsPermesSidebar2.png",
            ToolTip = "Ouvre le journal des sorties de produits périmés"
        };

        private static async Task AppCommandAction()
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Navigates the shared region manager's "TabRegion" on the UI thread.
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "JournalProduitsPerimesView");
            });
        }
    }
}
