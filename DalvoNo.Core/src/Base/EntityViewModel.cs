/*
 * Drives a WPF list-and-edit screen for one entity type, backed by a repository that pages, counts
 * and saves entities through EF Core. Commands move the screen between New, Update and None states
 * and, at each step, raise paired Before/After events. A search or refresh sets Predicate, which
 * resets PageIndex to 0, and that assignment loads one page of projections into ProjectedEntities.
 * Loaded rows and the edited Entity are subscribed to PropertyChanged so the virtual
 * EntityPropertyChangedHandler sees their edits. Collections bound to the UI are changed through
 * the application Dispatcher, and Dispose releases every subscription.
 */
using FluentValidation;
using FluentValidation.Results;
using Prism.Commands;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Searching;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Core.Base
{
    // Le filtrage de la grille passe par le repository (EF Core) : le prédicat est traduit en SQL.
    public partial class EntityViewModel<T, TKey> : BindableBase, IDisposable, IInputRequester where T : BindableBase, IPKable<TKey>, new() where TKey : IEquatable<TKey>
    {
        #region properties
        public event EventHandler BeforeNouveau, AfterNouveau, AfterUpdate;
        public event EventHandler BeforeValiderNouveau, BeforeValiderUpdate, AfterValiderNouveau, AfterValiderUpdate;
        public event EventHandler BeforeDelete, AfterDelete, BeforeValider, AfterValider, AfterCancel;
        /// <summary>
        /// Raised at the end of the new, update, cancel and delete actions, and by validation once
        /// an Entity is present, including when validation fails.
        /// </summary>
        public event EventHandler RequestingInput;

        public SearchViewModel<T> SearchViewModel { get; private set; }

        private readonly Expression<Func<T, TKey>> _IdSelector;
        protected readonly IForeignKeyCacheService _foreignKeyCacheService;
        protected readonly Repository<T, TKey> _repository;

        /// <summary>
        /// When no validator is set, ValiderIPKableAction treats the entity as valid.
        /// </summary>
        private FluentValidation.AbstractValidator<T> _validator;

        // Booléen : garder l'entité en mémoire après l'avoir validée (modification en rafale) ?
        private readonly bool _keepEntityForModification;

        private EntityViewModelState entityViewModelState;
        /// <summary>
        /// Set to New by NouveauAction or by clearing DisplayedEntity, to Update after loading or
        /// displaying an entity, and to None after a successful save or a cancel.
        /// </summary>
        public EntityViewModelState EntityViewModelState
        {
            get => entityViewModelState;
            set => SetProperty(ref entityViewModelState, value);
        }

        private FluentValidation.Results.ValidationResult validationResult;

        private object displayedEnitity;

        private bool _foreignKeysLoadInitiated;

        /// <summary>
        /// Filled on first read of ForeignKeyEntities, by LoadDataAndUpdatePropertyAsync.
        /// </summary>
        ObservableCollection<ForeignKeyEntity<TKey>> _foreignKeyEntities;

        protected CollectionLazyLoader<ObservableCollection<ForeignKeyEntity>, ForeignKeyEntity> fkLoader;

        private bool isLoading;
        public bool IsLoading
        {
            get => isLoading;
            set => SetProperty(ref isLoading, value);
        }

        public IEnumerable<ICommand> MoreActionsCommands { get; set; }

        private T entity;
        public T Entity
        {
            get { return entity; }
            set
            {
                // The old value is captured first because UnhookItem compares against the field,
                // which already holds the new value after SetProperty, so the previous entity is
                // released unless it is still a grid row.
                var old = entity;
                SetProperty(ref entity, value);

                // Changement d'entité : on décroche l'ancienne, on s'abonne à la nouvelle.
                if (!ReferenceEquals(old, value))
                    UnhookItem(old);
                // Runs on every assignment, but the hash set makes a repeat subscription a no-op,
                // and null is ignored.
                HookItem(value);
            }
        }

        private ObservableCollection<T> entities;
        public ObservableCollection<T> Entities
        {
            get { return entities; }
            set { SetProperty(ref entities, value); }
        }

        private int pageIndex;
        public int PageIndex
        {
            get { return pageIndex; }
            set
            {
                // A load starts on every assignment of zero or more, even when the index is
                // unchanged, because it does not depend on what SetProperty returns; a negative
                // value is only stored.
                SetProperty(ref pageIndex, value);
                if (value >= 0)
                {
                    // An explicit Projector takes precedence; otherwise CurrentProjector, which by
                    // default treats each entity as its own row.
                    LoadPagePKables(Projector ?? CurrentProjector, value, Predicate, null, RefreshOrder, Includs);
                }
            }
        }

        private int pageCount;
        public int PageCount
        {
            get { return pageCount; }
            set { SetProperty(ref pageCount, value); }
        }

        public int PageSize { get; set; }

        public string RefreshOrder { get; set; }

        public string[] Includs { get; set; }

        private T selectedEntity;
        /// <summary>La ligne choisie (entité) ; notifiée, car l'en-tête du shell la passe à ses commandes.</summary>
        public T SelectedEntity
        {
            get { return selectedEntity; }
            set { SetProperty(ref selectedEntity, value); }
        }

        public object DisplayedEntity
        {
            get { return displayedEnitity; }
            set
            {
                SetProperty(ref displayedEnitity, value);
                EntityViewModelState = value == null ? EntityViewModelState.New : EntityViewModelState.Update;
            }
        }

        public ObservableCollection<IPKable<TKey>> ProjectedEntities { get; set; }
        private IPKable<TKey> selectedProjectedEntity;
        /// <summary>La ligne choisie (projection) ; notifiée, comme <see cref="SelectedEntity"/>.</summary>
        public IPKable<TKey> SelectedProjectedEntity
        {
            get { return selectedProjectedEntity; }
            set { SetProperty(ref selectedProjectedEntity, value); }
        }

        public Microsoft.EntityFrameworkCore.DbContext DbContext { get; set; }

        public Dictionary<string, IEntityIPKableMapper<T>> EntityProjectors { get; set; }

        public ValidationResult ValidationResult
        {
            get { return validationResult; }
            set { SetProperty(ref validationResult, value); }
        }

        // Filtre toujours ajouté au recherche utilisateur (ex. périmètre par magasin).
        public Expression<Func<T, bool>> BaseFilter { get; set; }

        // Predicate par défaut
        public Expression<Func<T, bool>> RefreshPredicate { get; set; }

        private Expression<Func<T, bool>> predicate;
        public Expression<Func<T, bool>> Predicate
        {
            get { return predicate; }
            set
            {
                predicate = value;
                // Resetting to page 0 is what reloads the grid with the new filter, so assigning a
                // predicate always triggers a query.
                PageIndex = 0;
                // Rien à recalculer ici pour le filtrage : il est repassé tel quel à la requête
                // (LoadPagePKables), et EF Core le traduit en SQL.
            }
        }

        private Expression<Func<T, IPKable<TKey>>> currentProjector;
        public Expression<Func<T, IPKable<TKey>>> CurrentProjector
        {
            // With no projector set, the row is the entity itself, cast to its key interface.
            get => currentProjector ?? (t => (IPKable<TKey>)t);
            set => currentProjector = value;
        }

        public Expression<Func<T, IPKable<TKey>>> Projector { get; set; }

        public ObservableCollection<ForeignKeyEntity<TKey>> ForeignKeyEntities
        {
            get
            {
                // The flag is set before the load starts, so repeated reads by bindings start only
                // one load; the getter returns whatever the field holds now, and the view picks up
                // the list when PropertyChanged is raised after loading.
                if (!_foreignKeysLoadInitiated)
                {
                    _foreignKeysLoadInitiated = true;
                    _ = LoadDataAndUpdatePropertyAsync();
                }
                return _foreignKeyEntities;
            }
        }

        public Expression<Func<T, string>> ForeignKeyProjector { get; set; }
        #endregion properties

        #region commandes
        public AppCommand NouveauCommand { get; set; }

        public AppCommand<IPKable<TKey>> UpdateCommand { get; set; }

        public AppCommand ValiderCommand { get; set; }

        public AppCommand AnnulerCommand { get; set; }

        public AppCommand<IPKable<TKey>> DeleteCommand { get; set; }

        public ICommand DisplayEntity { get; set; }

        public ICommand UndisplayEntity { get; set; }
        public DelegateCommand RefreshCommand { get; protected set; }
        public DelegateCommand<IPKable<TKey>> RefreshEntityCommand { get; protected set; }

        // Gestion des abonnements aux entités chargées (grille, entité éditée).
        private PropertyChangedEventHandler _itemPropertyChangedHandler;
        /// <summary>
        /// A set, so Add returns false for an object already subscribed and no object is subscribed
        /// twice.
        /// </summary>
        private readonly HashSet<INotifyPropertyChanged> _hookedItems = new HashSet<INotifyPropertyChanged>();

        /// <summary>
        /// The delegate is created once and reused for every subscription and removal; it awaits
        /// the virtual EntityPropertyChangedHandler.
        /// </summary>
        private PropertyChangedEventHandler ItemPropertyChangedHandler =>
            _itemPropertyChangedHandler ?? (_itemPropertyChangedHandler =
                async (s, args) => await EntityPropertyChangedHandler(s, args));

        private void HookItem(object item)
        {
            // Null and objects without change notification are ignored.
            if (item is INotifyPropertyChanged inpc && _hookedItems.Add(inpc))
                inpc.PropertyChanged += ItemPropertyChangedHandler;
        }

        private void UnhookItem(object item)
        {
            if (!(item is INotifyPropertyChanged inpc)) return;
            // L'entité encore éditée ou encore affichée dans ProjectedEntities reste abonnée.
            if (ReferenceEquals(inpc, entity)) return;
            // A row still shown in the grid stays subscribed even after it stops being the edited
            // entity.
            if (inpc is IPKable<TKey> pkable && ProjectedEntities.Contains(pkable)) return;

            // Only objects this class subscribed are detached.
            if (_hookedItems.Remove(inpc))
                inpc.PropertyChanged -= ItemPropertyChangedHandler;
        }

        private void UnhookAllItems()
        {
            // Unlike UnhookItem, this keeps nothing: the edited entity and the grid rows are
            // released too.
            foreach (var inpc in _hookedItems)
                inpc.PropertyChanged -= ItemPropertyChangedHandler;
            _hookedItems.Clear();
        }

        /// <summary>
        /// With no generated search predicate, the default RefreshPredicate is used; assigning
        /// Predicate reloads page 0.
        /// </summary>
        private void OnSearchLinqPredicateGenerated(object sender, EventArgs e)
            => Predicate = AvecBaseFilter(SearchViewModel.GeneratedLinqPredicate ?? RefreshPredicate);

        private Expression<Func<T, bool>> AvecBaseFilter(Expression<Func<T, bool>> predicat)
            => CombinerBaseFilter(predicat, BaseFilter);

        /// <summary>
        /// With no base filter, the predicate is returned unchanged; otherwise both are joined with
        /// AndAlso, so a row must match the user's search and the base scope.
        /// </summary>
        internal static Expression<Func<T, bool>> CombinerBaseFilter(
            Expression<Func<T, bool>> predicat, Expression<Func<T, bool>> baseFilter)
            => baseFilter == null
                ? predicat
                : predicat.AndAlso(baseFilter);

        // Gestion des changements dans la collection d'entités chargées à l'écran
        private void OnEntityViewModel_EntitiesCollectionChangedHandler(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Clear in LoadPagePKables raises Reset after the grid is already empty, so every
            // hooked object except the edited entity is released, and the Add events that follow
            // hook the new page. Replace and Move fall to default and change no subscription.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (object item in e.NewItems) HookItem(item);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (object item in e.OldItems) UnhookItem(item);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    foreach (var inpc in _hookedItems
                        .Where(i => !ReferenceEquals(i, entity)
                                 && !(i is IPKable<TKey> p && ProjectedEntities.Contains(p)))
                        .ToList())
                    {
                        _hookedItems.Remove(inpc);
                        inpc.PropertyChanged -= ItemPropertyChangedHandler;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Point d'extension appelé lors d'un changement de propriété d'une entité suivie
        /// (entité éditée ou entités affichées).
        /// </summary>
        /// <param name="sender">Objet émetteur de l'événement.</param>
        /// <param name="e">Arguments de l'événement incluant le nom de la propriété ayant changé.</param>
        public virtual async Task EntityPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
        }
        #endregion commandes

        #region métier

        /// <summary>
        /// T comes from its parameterless constructor, which the new() constraint guarantees;
        /// BeforeNouveau fires before the Entity changes and AfterNouveau after the state is New.
        /// </summary>
        protected virtual void NouveauAction()
        {
            BeforeNouveau?.Invoke(this, EventArgs.Empty);
            Entity = Activator.CreateInstance<T>();
            EntityViewModelState = EntityViewModelState.New;
            AfterNouveau?.Invoke(this, EventArgs.Empty);
            RaiseRequestingInputEvent();
        }

        /// <summary>
        /// Charge l'entité correspondant à l'entité projetée sélectionnée et passe en état de modification.
        /// </summary>
        /// <param name="projectedEntity">L'entité projetée à modifier.</param>
        protected virtual async Task UpdateAction(IPKable<TKey> projectedEntity)
        {
            // The selection is updated even for null; in that case Entity and the state are left
            // as they were, but AfterUpdate and the input request still fire.
            SelectedProjectedEntity = projectedEntity;

            if (projectedEntity != null)
            {
                // The full entity is loaded by the projection's key, since the grid row may be
                // only a projection.
                Entity = await _repository.GetFirstOrDefaultAsync(e => e.Id.Equals(projectedEntity.Id));
                EntityViewModelState = EntityViewModelState.Update;
            }
            AfterUpdate?.Invoke(this, EventArgs.Empty);
            RaiseRequestingInputEvent();
        }

        protected virtual async Task<T> ValiderNouveau(T entity, string[] unchangedProps)
            => await _repository.AddAsync(entity, DbContext, unchangedProps);

        /// <summary>
        /// Steps: validate, then use the key to choose between update and insert, refresh the grid
        /// row from the database, raise events, and clear Entity unless it is kept for further
        /// edits.
        /// </summary>
        protected virtual async Task ValiderIPKableAction(string[] unchangedProps = null)
        {
            if (Entity == null) return;

            BeforeValider?.Invoke(this, EventArgs.Empty);

            // A null validator leaves ValidationResult null, which the null-coalescing test below
            // counts as valid.
            ValidationResult = _validator?.Validate(Entity);
            if (Entity != null)
            {
                if (ValidationResult?.IsValid ?? true)
                {
                    // The selector is compiled on every save. A key equal to default (0 for an int
                    // key) marks an unsaved entity and takes the insert branch; any other key
                    // takes the update branch.
                    var id = _IdSelector.Compile().Invoke(Entity);

                    if (!EqualityComparer<TKey>.Default.Equals(id, default))
                    {
                        // Here the sender is the selected grid row, not the view model.
                        BeforeValiderUpdate?.Invoke(SelectedProjectedEntity, EventArgs.Empty);

                        await _repository.UpdateAsync(Entity, DbContext, unchangedProps);

                        // Même projection (et mêmes inclusions) que le chargement de la page.
                        var projected = await _repository.GetProjectedByIdAsync(
                            CurrentProjector, id, Includs);

                        // The saved row replaces the selected one at the same position. If the
                        // selection is not in the page (IndexOf gives -1), the state stays as it
                        // was and AfterValiderUpdate is not raised, but AfterValider below still
                        // is.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var position = ProjectedEntities.IndexOf(SelectedProjectedEntity);
                            if (position >= 0)
                            {
                                ProjectedEntities[position] = projected;
                                EntityViewModelState = EntityViewModelState.None;
                                AfterValiderUpdate?.Invoke(Entity, EventArgs.Empty);
                            }
                        });
                    }
                    else
                    {
                        BeforeValiderNouveau?.Invoke(this, EventArgs.Empty);

                        // A null result means nothing was added: the grid and state are left
                        // unchanged.
                        var v = await ValiderNouveau(Entity, unchangedProps);

                        if (v != null)
                        {
                            var added = v;
                            var projected = await _repository.GetProjectedByIdAsync(
                                CurrentProjector, added.Id, Includs);

                            // Both bound collections are changed on the UI thread; the projection
                            // is added to the grid and the full entity to Entities.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                ProjectedEntities.Add(projected);
                                Entities.Add(added);
                            });

                            EntityViewModelState = EntityViewModelState.None;
                            AfterValiderNouveau?.Invoke(added, EventArgs.Empty);
                        }
                    }

                    // Raised for both branches with the entity just saved; clearing Entity
                    // afterwards goes through the setter, which detaches it unless it is a grid
                    // row.
                    AfterValider?.Invoke(Entity, EventArgs.Empty);
                    if (!_keepEntityForModification) Entity = default;
                }
            }
            // Also reached when validation fails, so the view can show ValidationResult.
            RaiseRequestingInputEvent();
        }

        // Numéro du dernier chargement lancé : seul celui-là remplit la grille.
        private int dernierChargement;

        /// <summary>
        /// Each call takes a new number from dernierChargement. For example, if load 1 is still
        /// querying when load 2 starts, load 1 sees 1 ≠ 2 after its await and discards its page.
        /// </summary>
        protected virtual async Task LoadPagePKables<TResult>(Expression<Func<T, TResult>> selector, int pageIndex, Expression<Func<T, bool>> predicate, List<object> parameters = null, string searchOrder = "", params string[] includs) where TResult : IPKable<TKey>
        {
            // A page load started while another runs replaces it: the earlier one's page is
            // discarded when it arrives, so the grid shows the latest query (a header's lines
            // after the constructor's load, for instance).
            var chargement = ++dernierChargement;
            IsLoading = true;
            try
            {
                // TResult étant contraint à IPKable<TKey>, le selector est converti (corps seul,
                // paramètre conservé) puis exécuté sur la source EF Core.
                var typedSelector = System.Linq.Expressions.Expression.Lambda<Func<T, IPKable<TKey>>>(
                    System.Linq.Expressions.Expression.Convert(selector.Body, typeof(IPKable<TKey>)), selector.Parameters);

                // searchOrder null falls back to RefreshOrder; an empty string is passed through
                // as is.
                var newEntities = await _repository.GetOffsetPaginatedIPKablesAsync(typedSelector, predicate, searchOrder ?? RefreshOrder, PageSize,
                    pageIndex, parameters, false, includs);
                // Checked after the slow query so an earlier load never overwrites a later one's
                // page.
                if (chargement != dernierChargement) return;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Clear raises Reset, which releases the old rows' subscriptions; each Add
                    // hooks a new row.
                    ProjectedEntities.Clear();
                    foreach (var np in newEntities) ProjectedEntities.Add(np);
                });

                // Nombre total d'éléments correspondant au prédicat actif, compté en SQL.
                var nb = await _repository.GetCount(predicate);
                // Ceiling division: 45 matches with PageSize 20 gives (45+19)/20 = 3 pages, and 40
                // gives 59/20 = 2. The divisor of 1 keeps a PageSize of 0 from dividing by zero.
                PageCount = (nb + PageSize - 1) / (PageSize == 0 ? 1 : PageSize);
            }
            finally
            {
                // Reset in finally so a failing query does not leave IsLoading stuck, which would
                // disable RefreshCommand and RefreshEntityCommand through their can-execute
                // checks. A replaced load leaves it to the one that replaced it.
                if (chargement == dernierChargement) IsLoading = false;
            }
        }

        /// <summary>
        /// Routine de suppression d'une entité, déclenchée par l'utilisateur. L'entité correspondant à la
        /// projection est résolue puis supprimée.
        /// </summary>
        /// <param name="projectedEntity">L'entité projetée à supprimer.</param>
        protected async Task DeleteActionAsync(IPKable<TKey> projectedEntity)
        {
            // For a null row, only the input request is raised.
            if (projectedEntity != null)
            {
                BeforeDelete?.Invoke(projectedEntity, EventArgs.Empty);
                // If no entity matches the key, nothing is deleted, but AfterDelete still fires
                // and the row is still removed from the grid.
                var entity = await _repository.GetFirstOrDefaultAsync(e => e.Id.Equals(projectedEntity.Id));
                if (entity != null)
                {
                    try
                    {
                        // Only a DbUpdateException for which RefusCleEtrangere names a referencing
                        // table is caught; any other exception propagates to the command.
                        await _repository.DeleteAsync(entity);
                    }
                    catch (Microsoft.EntityFrameworkCore.DbUpdateException ex) when (RefusCleEtrangere.TableQuiReference(ex) is { } tableLiee)
                    {
                        // Suppression refusée : d'autres données s'appuient encore sur cet
                        // enregistrement. On en prévient l'opérateur au lieu de basculer la
                        // fenêtre en état d'erreur.
                        AfficherRefusSuppression(tableLiee);
                        // On refusal the row stays in the grid and AfterDelete is not raised.
                        RaiseRequestingInputEvent();
                        return;
                    }
                }

                AfterDelete?.Invoke(projectedEntity, EventArgs.Empty);
                // The Remove event that follows detaches the row's subscription unless it is also
                // the edited Entity.
                Application.Current.Dispatcher.Invoke(() => ProjectedEntities.Remove(projectedEntity));
            }

            RaiseRequestingInputEvent();
        }

        private static void AfficherRefusSuppression(string tableLiee)
        {
            // With a null or empty table name, the extra line naming it is left out.
            var ou = string.IsNullOrEmpty(tableLiee) ? string.Empty : $"{Environment.NewLine}{Environment.NewLine}Références trouvées dans : {tableLiee}.";
            var dispatcher = Application.Current?.Dispatcher;
            var affichage = () => MessageBox.Show(
                "Cet enregistrement ne peut pas être supprimé : d'autres données s'appuient" +
                $" encore sur lui.{ou}{Environment.NewLine}{Environment.NewLine}" +
                "Supprimez d'abord ce qui le référence, ou désactivez-le au lieu de le supprimer.",
                "Suppression impossible", MessageBoxButton.OK, MessageBoxImage.Warning);

            // With no Dispatcher, or when already on the UI thread, the box is shown directly;
            // otherwise Invoke marshals it and waits until the modal box closes.
            if (dispatcher == null || dispatcher.CheckAccess())
                affichage();
            else
                dispatcher.Invoke(affichage);
        }

        /// <summary>
        /// Entity is cleared first so the setter releases its subscription before AfterCancel fires
        /// and the state returns to None.
        /// </summary>
        protected async Task AnnulerAction()
        {
            // Runs on the caller's thread, so PropertyChanged for Entity is raised on the UI thread.
            Entity = null;
            AfterCancel?.Invoke(this, EventArgs.Empty);
            EntityViewModelState = EntityViewModelState.None;
            RaiseRequestingInputEvent();
        }

        private async Task LoadDataAndUpdatePropertyAsync()
        {
            // ForeignKeyProjector fournit les libellés ; la liste vient du cache des clés étrangères.
            try
            {
                // ForeignKeyProjector selects the label text for each key in the lookup list.
                var data = await _foreignKeyCacheService.GetLookupListAsync<T, TKey>(ForeignKeyProjector);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // A new collection is assigned, then PropertyChanged makes the bindings read
                    // the getter again; the getter does not restart the load because the flag is
                    // already set.
                    _foreignKeyEntities = new ObservableCollection<ForeignKeyEntity<TKey>>(data);
                    RaisePropertyChanged(nameof(ForeignKeyEntities));
                });
            }
            catch
            {
                // Filet de secours (p. ex. en mode design ou sans base) : liste vide.
                _foreignKeyEntities = new ObservableCollection<ForeignKeyEntity<TKey>>();
                // On any failure, the bindings get an empty list instead of none.
                RaisePropertyChanged(nameof(ForeignKeyEntities));
            }
        }

        public void RaiseRequestingInputEvent() => RequestingInput?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Only a row present in the current page is refreshed, at its own index and by its Id with
        /// CurrentProjector; a null result leaves the old row in place.
        /// </summary>
        private async void RefreshEntityAction(IPKable<TKey> entity)
        {
            IsLoading = true;
            try
            {
                if (ProjectedEntities != null && ProjectedEntities.Count > 0)
                {
                    var existing = ProjectedEntities.FirstOrDefault(e => e.Id.Equals(entity.Id));
                    if (existing != null)
                    {
                        var index = ProjectedEntities.IndexOf(existing);
                        var refreshed = await _repository.GetProjectedByIdAsync(CurrentProjector, entity.Id);
                        if (refreshed != null)
                            ProjectedEntities[index] = refreshed;
                    }
                }
            }
            finally
            {
                // Reset even when the query fails, so both refresh commands can execute again.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Blocks refresh while any page or row load is running.
        /// </summary>
        private bool CanRefreshEntity(IPKable<TKey> t) => !IsLoading;

        private void RefreshAction()
        {
            // The explicit projector is reset to the current one, and assigning Predicate reloads
            // page 0 with the default predicate combined with BaseFilter.
            Projector = CurrentProjector;
            Predicate = AvecBaseFilter(RefreshPredicate);
        }

        private bool CanRefresh() => !IsLoading;

        private async void ValiderAction(int? authUserId)
        {
            // The acting user is written only on entities that carry a user id, before validation
            // and saving.
            if (Entity is IUserTracable tracable)
                tracable.UserId = authUserId;
            await ValiderIPKableAction(null);
        }

        /// <summary>
        /// These async void wrappers let commands run the Task-returning actions.
        /// </summary>
        private async void AnnulerCommandAction()
        {
            await AnnulerAction();
        }

        private async void UpdateCommandAction(IPKable<TKey> p)
        {
            await UpdateAction(p);
        }

        private async void DeleteCommandAction(IPKable<TKey> p)
        {
            await DeleteActionAsync(p);
        }

        private void UndisplayEntityAction()
        {
            // Clearing the display also sets the state to New through the DisplayedEntity setter.
            DisplayedEntity = null;
        }

        #endregion métier

        public virtual void Dispose()
        {
            // The search event is detached before the search view model is disposed, so it cannot
            // set Predicate during or after disposal.
            if (SearchViewModel != null)
                SearchViewModel.LinqPredicateGenerated -= OnSearchLinqPredicateGenerated;
            SearchViewModel?.Dispose();
            // The grid handler is removed before UnhookAllItems, so no further collection change
            // can subscribe new items.
            ProjectedEntities.CollectionChanged -= OnEntityViewModel_EntitiesCollectionChangedHandler;
            UnhookAllItems();

            GC.SuppressFinalize(this);
        }
    }
}
