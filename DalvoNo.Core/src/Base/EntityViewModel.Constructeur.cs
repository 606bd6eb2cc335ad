using System.Collections.ObjectModel;
using System.Linq.Expressions;
using FluentValidation;
using Prism.Commands;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;

namespace DalvoNo.Core.Base
{
    public partial class EntityViewModel<T, TKey>
    {
        /// <summary>
        /// Taille de page par défaut, celle du repository ; 0 charge tout.
        /// </summary>
        private const int PageSizeParDefaut = 30;

        /// <summary>
        /// Rien n'est chargé ici : la première page vient de <see cref="RefreshCommand"/> ou d'une
        /// affectation de <see cref="Predicate"/>.
        /// </summary>
        public EntityViewModel(Repository<T, TKey> repository, Expression<Func<T, TKey>> idSelector,
            AbstractValidator<T>? validator = null, bool keepEntityForModification = false,
            IForeignKeyCacheService? foreignKeyCacheService = null, SearchViewModel<T>? searchViewModel = null)
        {
            _repository = repository;
            _IdSelector = idSelector;
            _validator = validator;
            _keepEntityForModification = keepEntityForModification;
            _foreignKeyCacheService = foreignKeyCacheService;
            PageSize = PageSizeParDefaut;

            Entities = new ObservableCollection<T>();
            ProjectedEntities = new ObservableCollection<IPKable<TKey>>();
            ProjectedEntities.CollectionChanged += OnEntityViewModel_EntitiesCollectionChangedHandler;

            SearchViewModel = searchViewModel;
            if (SearchViewModel != null)
                SearchViewModel.LinqPredicateGenerated += OnSearchLinqPredicateGenerated;

            // Libellés par défaut, montrés par l'en-tête du shell (un écran peut les changer).
            NouveauCommand = new AppCommand(NouveauAction) { Caption = "Nouveau" };
            UpdateCommand = new AppCommand<IPKable<TKey>>(UpdateCommandAction) { Caption = "Modifier" };
            ValiderCommand = new AppCommand(ValiderAction) { Caption = "Valider" };
            AnnulerCommand = new AppCommand(AnnulerCommandAction) { Caption = "Annuler" };
            DeleteCommand = new AppCommand<IPKable<TKey>>(DeleteCommandAction) { Caption = "Supprimer" };
            DisplayEntity = new DelegateCommand<object>(entite => DisplayedEntity = entite);
            UndisplayEntity = new DelegateCommand(UndisplayEntityAction);
            RefreshCommand = new DelegateCommand(RefreshAction, CanRefresh).ObservesProperty(() => IsLoading);
            RefreshEntityCommand = new DelegateCommand<IPKable<TKey>>(RefreshEntityAction, CanRefreshEntity)
                .ObservesProperty(() => IsLoading);
        }
    }
}
