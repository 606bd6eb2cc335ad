using Prism.Events;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Stock.Fiche;
using DalvoNo.Modules.Core;
using DalvoNo.Ressources.UserControls;
using Prism.Commands;
using Prism.Ioc;
using Prism.Services.Dialogs;
using DalvoNo.Core.Security;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.Cloture;
using System.Collections.ObjectModel;
using System.Linq.Expressions;

namespace DalvoNo.Modules.Stock.Avoirs
{
    /// <summary>
    /// Journal of credit notes with a totals bar summed over the current search filter.
    /// </summary>
    public class AvoirsJournalViewModel : EntityJournal<EntreeAvoirSet>, IJournalTotaux
    {
        // --- La barre de totaux (comme Recherche de Stock) ---
        private readonly AvoirRepository _avoirRepository;
        private readonly Func<AppDbContext> _dbFactory;
        private readonly SearchViewModel<EntreeAvoirSet> _searchVm;
        public ObservableCollection<JournalTotal> JournalTotaux { get; }

        private async Task RafraichirTotauxAsync()
        {
            // Confidentialité des totaux (rôle) : masqués → on ne grève pas la base.
            if (!DalvoNo.Modules.Employes.Roles.TotauxMasques.Visibles("TotauxEntrees")) return;
            // Sums run in the database on the same predicate as the search, so the bar matches the
            // filtered rows; a null predicate sums everything.
            var totaux = await JournalTotauxCalculateur.SommesAsync<EntreeAvoirSet>(_dbFactory, _searchVm?.GeneratedLinqPredicate,
                ("Total net", a => a.TotalNet),
                ("Total TTC", a => a.TotalTtc));
            // _dbFactory est un repo de base indépendant → le tick peut tomber hors thread UI
            // (ObservableCollection n'accepte modif/énumération que sur le thread créateur).
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Cleared and refilled as a whole, so a refresh never leaves totals from two
                // searches mixed.
                JournalTotaux.Clear();
                foreach (var t in totaux) JournalTotaux.Add(t);
            });
        }

        public DelegateCommand<EntreeAvoirSet> DisplayEntity { get; }

        public AvoirsJournalViewModel(AvoirRepository repository,
            Func<AppDbContext> dbFactory,
            SearchViewModel<EntreeAvoirSet> searchViewModel)
            : base(repository, e => e.Id, null, searchViewModel: searchViewModel)
        {
            _avoirRepository = repository;
            _dbFactory = dbFactory;
            _searchVm = searchViewModel;
            JournalTotaux = new ObservableCollection<JournalTotal>();
            // Les lignes du journal portent leur fournisseur (colonne « Fournisseur »).
            Includs = new[] { nameof(EntreeAvoirSet.Fournisseur) };
            DisplayEntity = new DelegateCommand<EntreeAvoirSet>(async e => await ConsultEntityActionAsync(e));
            SecondaryCommands = SecondaryCommands
                .Concat(ActionsClotureEntree.Creer(() => { RefreshCommand.Execute(); return Task.CompletedTask; }, "l'avoir")).ToList();
            if (_searchVm != null)
                _searchVm.LinqPredicateGenerated += async (_, _) => await RafraichirTotauxAsync();
        }

        public override void OnNavigatedTo(Prism.Regions.NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            // La barre de totaux suit la liste dès l'ouverture, pas seulement après une recherche.
            _ = RafraichirTotauxAsync();
        }

        // L'avoir du journal est chargé sans ses lignes : on recharge la fiche complète
        // avant de l'afficher.
        private async Task ConsultEntityActionAsync(EntreeAvoirSet entity)
        {
            // A null selection is ignored.
            if (entity == null) return;
            var fiche = await new FicheEntreeRepository().ChargerAsync(entity.Id);
            DisplayedEntity = fiche;
        }
    }
}
