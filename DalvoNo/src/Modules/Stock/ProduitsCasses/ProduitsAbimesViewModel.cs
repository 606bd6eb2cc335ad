/*
 * Entry screen for writing off damaged products as stock exits, secured as the ProduitsAbimes
 * resource. It reuses the generic exit-line view model and turns off return, expiry and
 * interaction checks on its lines. Validation goes through the critical-action gate. After each
 * save a fresh write-off replaces the saved one, and its date is set at validation time. The
 * static AppCommand opens the journal of these write-offs.
 */
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Microsoft.Extensions.Caching.Memory;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Linq;
using System.Windows;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Sorties;
using DalvoNo.Modules.Sorties.LignesSorties;

namespace DalvoNo.Modules.Stock.ProduitsCasses
{
    [SecureResource("ProduitsAbimes")]
    public class ProduitsAbimesViewModel : SortieEntityViewModel<SortieProduitsAbimesSet, LigneSortieSet>
    {
        /// <summary>
        /// The getter makes sure the employee list is loaded on first read; the binding is
        /// refreshed through PropertyChanged once loading ends.
        /// </summary>
        public ObservableCollection<ForeignKeyEntity> Employes { get { fkLoader.EnsureLoaded(); return fkLoader.Collection; } }

        public ProduitsAbimesViewModel(
            Repository<SortieProduitsAbimesSet> repository,
            Repository<LigneSortieSet> ligneSortieRepository,
            LigneSortieViewModel<LigneSortieSet> ligneSortieViewModel,
            IForeignKeyCacheService foreignKeyCacheService,
            ICriticalActionGate criticalActionGate)
            // The write-off stays after its save: the handler below starts the next one.
            : base(repository, ligneSortieRepository, ligneSortieViewModel, foreignKeyCacheService, keepEntityForModification: true)
        {
            LigneSortieViewModel.HasRetour = false;
            LigneSortieViewModel.BloquerVentePerime = false;
            LigneSortieViewModel.VerifierInteractions = false;
            // The gated command replaces the base one, so validation bound to ValiderCommand
            // passes through the gate.
            ValiderCommand = criticalActionGate.Gated(ValiderCommand, "ProduitsAbimes");

            // The date is stamped at validation, not when the form was opened.
            BeforeValiderNouveau += (_, _) => Entity.Date = DateTime.Now;
            // The next write-off starts empty, its lines emptied once the new Entity is in place.
            AfterValiderNouveau += (_, _) => { NouveauAction(); LigneSortieViewModel.ProjectedEntities.Clear(); };

            // Employees are labelled "Nom Prenom" and sorted by Nom.
            fkLoader = ForeignKeyLoaderFactory.CreateActiveFromSource<EmployeSet>(
                _foreignKeyCacheService,
                e => e.Nom + " " + e.Prenom,
                query => query.OrderBy(e => e.Nom));
            fkLoader.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(fkLoader.IsLoaded)) { RaisePropertyChanged(nameof(Employes)); } };

            // Runs last, after the handlers and the loader are wired, so the screen opens with a
            // blank write-off.
            NouveauCommand.Execute();
        }

        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Produits abîmés",
            Icon1Path = "pack://application:,,,/Ressources/Icons/ProduitsCassesSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/ProduitsCassesSidebar2.png",
            ToolTip = "Ouvre le journal des sorties de produits abîmés",
        };

        private static async Task AppCommandAction()
            => await Application.Current.Dispatcher.InvokeAsync(() =>
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(JournalProduitsAbimesView)));
    }
}
