/*
 * Backs the journal of damaged-product removals: rows are projected from the repository into
 * SortieProduitsAbimesJournalEntity, with the employee shown as "Admin" when none is linked.
 * Selecting a row runs ConsultEntity, then ConsultEntityAction, which attaches the one injected
 * lines view model, filters it to the removal's id, refreshes it, and then loads the full entity.
 * "Nouveau" and "Modifier" both navigate TabRegion to ProduitsAbimesView, and only the edit passes
 * the row's Id. A companion factory supplies two Date criteria for searching.
 */
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Modules.Stock.ProduitsCasses;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DalvoNo.Modules.Stock.ProduitsCasses
{
    /// <summary>
    /// Journal of damaged-product removals; access is keyed on "ProduitsAbimes".
    /// </summary>
    [SecureResource("ProduitsAbimes")]
    public class JournalProduitsAbimesViewModel : EntityViewModel<Models.SortieProduitsAbimesSet>, IViewModelHeader
    {
        /// <summary>
        /// The same instance is handed to every consulted row, so it always shows the lines of the
        /// row consulted last.
        /// </summary>
        private readonly LigneSortieViewModel<Models.LigneSortieSet> _ligneSortieViewModel;

        private IEnumerable<System.Windows.Input.ICommand> _secondaryCommands;

        public string IconParentCommand { get => "pack://application:,,,/Ressources/Icons/ProduitsCassesSidebar1.png"; }
        public string Title { get => "Produits abîmés"; }

        public System.Windows.Input.ICommand PrimaryCommand
        {
            // A new command is built on every read of this property.
            get => new AppCommand(NouveauAbimeCommand)
            {
                Caption = "Nouveau",
                Icon1Path = "pack://application:,,,/Ressources/Icons/IconPlus.png",
                ToolTip = "Ouvre la saisie d'une nouvelle sortie de produits abîmés"
            };
        }

        private void NouveauAbimeCommand()
        {
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "ProduitsAbimesView");
        }

        /// <summary>
        /// Built on the first read and then reused, unlike PrimaryCommand.
        /// </summary>
        public IEnumerable<System.Windows.Input.ICommand> SecondaryCommands => _secondaryCommands ??= [RefreshCommand];

        public JournalProduitsAbimesViewModel(DalvoNo.Core.DataAccess.Repository<Models.SortieProduitsAbimesSet> repository,
            LigneSortieViewModel<Models.LigneSortieSet> ligneSortieViewModel,
            DalvoNo.Core.Searching.SearchViewModel<Models.SortieProduitsAbimesSet> searchViewModel)
            : base(repository, e => e.Id, searchViewModel: searchViewModel)
        {
            _ligneSortieViewModel = ligneSortieViewModel;
            // Nom and Prenom are joined with a space and trimmed, so an empty Prenom leaves no
            // trailing space.
            CurrentProjector = s => new SortieProduitsAbimesJournalEntity
            {
                Id = s.Id,
                Date = s.Date,
                CreatedAt = s.CreatedAt,
                TotalSortie = s.TotalSortie,
                Observation = s.Observation,
                Employe = s.CreatedByEmploye == null ? "Admin" : (s.CreatedByEmploye.Nom + " " + s.CreatedByEmploye.Prenom).Trim(),
            };
            // Bound to the async void wrapper, because the delegate command takes a synchronous
            // handler.
            DisplayEntity = new Prism.Commands.DelegateCommand<SortieProduitsAbimesJournalEntity>(ConsultEntity);
            // The command hands over an IPKable<int>, and the as cast yields null for any other
            // type, which ModifierAction then ignores.
            UpdateCommand = new AppCommand<IPKable<int>>(e => ModifierAction(e as SortieProduitsAbimesJournalEntity)) { Caption = "Modifier" };
        }

        /// <summary>
        /// Shows a row: one shared lines view model is re-pointed to this removal's lines, then the
        /// full entity is loaded.
        /// </summary>
        private async Task ConsultEntityAction(SortieProduitsAbimesJournalEntity entity)
        {
            if (entity == null)
                return;

            entity.LigneSortieViewModel = _ligneSortieViewModel;
            DisplayedEntity = entity;
            // The predicate must be in place before Execute, since the refresh uses it to keep
            // only lines whose SortieId equals this row's Id.
            _ligneSortieViewModel.RefreshPredicate = p => p.SortieId == entity.Id;
            _ligneSortieViewModel.RefreshCommand.Execute();

            // Entity receives the full record, while DisplayedEntity keeps the projected journal
            // row.
            Entity = await _repository.GetByIdAsync(entity.Id);
        }

        private void ModifierAction(SortieProduitsAbimesJournalEntity entity)
        {
            // Id 0 means the row was never saved, so there is nothing to edit.
            if (entity == null || entity.Id == 0) return;
            // This is the same navigation as NouveauAbimeCommand, plus the row's Id under the key
            // "Id".
            var navigationParameters = new NavigationParameters { { "Id", entity.Id } };
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "ProduitsAbimesView", navigationParameters);
        }

        /// <summary>
        /// async void so it can serve as a command handler; exceptions from the load are not caught
        /// here.
        /// </summary>
        private async void ConsultEntity(SortieProduitsAbimesJournalEntity entity)
        {
            await ConsultEntityAction(entity);
        }
    }

    /// <summary>
    /// Same two Date bounds as the expired-products journal, for damaged products.
    /// </summary>
    public class ProduitsAbimesFixedCriterionDefinitionsFactory
        : DalvoNo.Core.Searching.FixedCriterionDefinitionsFactory<DalvoNo.Models.SortieProduitsAbimesSet>
    {
        /// <summary>
        /// Both criteria use the Date property, the first with &gt;= and the second with &lt;=, so
        /// a search can bracket a date range.
        /// </summary>
        public override System.Collections.Generic.List<DalvoNo.Core.Searching.FixedCriterionDefinition> GetFixedCriterionDefinitions()
        {
            List<DalvoNo.Core.Searching.FixedCriterionDefinition> defs = new(2);
            // SetCount raises Count to 2 without writing elements, so both slots hold null until
            // they are assigned through the span.
            CollectionsMarshal.SetCount(defs, 2);
            // The span views the list's backing array and is only valid while the list is not
            // resized.
            Span<DalvoNo.Core.Searching.FixedCriterionDefinition> span = CollectionsMarshal.AsSpan(defs);
            span[0] = new DalvoNo.Core.Searching.FixedCriterionDefinition(nameof(DalvoNo.Models.SortieProduitsAbimesSet.Date)) { InitialOperator = DalvoNo.Core.Searching.SearchOperator.GreaterThanOrEqual };
            span[1] = new DalvoNo.Core.Searching.FixedCriterionDefinition(nameof(DalvoNo.Models.SortieProduitsAbimesSet.Date)) { InitialOperator = DalvoNo.Core.Searching.SearchOperator.LessThanOrEqual };
            return defs;
        }
    }
}
