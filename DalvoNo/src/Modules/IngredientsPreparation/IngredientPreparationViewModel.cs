/*
 * Runs the preparation-ingredient tab over IngredientPreparationSet entities keyed by Guid. The
 * base class receives the repository, key selector and search panel. This class adds a projector
 * to IngredientPreparationDto rows, option lists for the enum pickers, and a Fabricant lookup list
 * loaded from a second repository. It watches the projected rows, so toggling Actif on a row calls
 * SetActifAsync on the products repository straight away. It also gives each new entity a fresh
 * Guid before it is validated. Opening a row loads a reduced projection of the entity.
 */
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Models.Enums;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Principal;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Threading.Tasks;
using System;

namespace DalvoNo.Modules.IngredientsPreparation
{
    [SecureResource("IngredientPreparation")]
    public class IngredientPreparationViewModel
        : EntityViewModel<IngredientPreparationSet, Guid>,
          INavigationAware,
          IViewModelHeader
    {
        /// <summary>
        /// Every defined enum value, listed once at construction for selection lists.
        /// </summary>
        public IEnumerable<FormePhysique> FormesPhysiques { get; } = Enum.GetValues<FormePhysique>();
        public IEnumerable<UniteMesure> UnitesMesure { get; } = Enum.GetValues<UniteMesure>();
        /// <summary>
        /// Fabricant choices as Id/Nom pairs; filled by LoadFabricantsAsync.
        /// </summary>
        public ObservableCollection<ForeignKeyEntity> Fabricants { get; } = [];

        public string IconParentCommand => AppCommand.Icon1Path;
        public string Title => "Ingrédients préparation";
        public ICommand? PrimaryCommand { get; set; } = null;
        public IEnumerable<ICommand>? SecondaryCommands { get; set; }
        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Ingrédients préparation",
            Icon1Path = "pack://application:,,,/Ressources/Icons/IngredientsSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/IngredientsSidebar2.png",
            ToolTip = "Ouvre la liste des ingrédients utilisés en préparation magistrale"
        };

        private readonly Repository<Models.SyncMirror.Fabricant> _fabricantRepository;
        private readonly Produits.ProduitsRepository _produitsRepository;

        public IngredientPreparationViewModel(Repository<IngredientPreparationSet, Guid> repository,
            DalvoNo.Core.Searching.SearchViewModel<IngredientPreparationSet> searchViewModel,
            Repository<Models.SyncMirror.Fabricant> fabricantRepository, Produits.ProduitsRepository produitsRepository)
            : base(repository, i => i.Id, searchViewModel: searchViewModel)
        {
            _fabricantRepository = fabricantRepository;
            _produitsRepository = produitsRepository;
            // FabricantNom falls back to null when the ingredient has no FabricantNav.
            CurrentProjector = i => new IngredientPreparationDto
            {
                Id = i.Id, Actif = i.Actif, NomCommercial = i.NomCommercial, CodeBarre = i.CodeBarre,
                FormuleChimique = i.FormuleChimique, FabricantId = i.FabricantId,
                FabricantNom = i.FabricantNav != null ? i.FabricantNav.Nom : null,
                FormePhysique = i.FormePhysique, UniteMesure = i.UniteMesure
            };
            DisplayEntity = new Prism.Commands.DelegateCommand<IngredientPreparationDto>(async dto => await ConsultEntityAction(dto));
            // Assigns the key before a new entity is validated, so each new record gets its own
            // Guid.
            BeforeValiderNouveau += IngredientPreparationViewModel_BeforeValiderNouveau;
            // On any kind of collection change, the whole row subscription list is rebuilt.
            ProjectedEntities.CollectionChanged += (_, _) => OnProjectedChanged();
            // Not awaited, so the fabricant list loads alongside the first refresh.
            _ = LoadFabricantsAsync();
            RefreshCommand.Execute();
        }

        /// <summary>
        /// Rows currently holding an OnRowPropertyChanged subscription, kept so they can be
        /// detached later.
        /// </summary>
        private readonly List<IngredientPreparationDto> _trackedRows = [];
        private void OnProjectedChanged()
        {
            // Detaches replaced rows first, so they stop reporting and a surviving row is never
            // subscribed twice.
            foreach (var old in _trackedRows)
                old.PropertyChanged -= OnRowPropertyChanged;
            _trackedRows.Clear();

            // OfType skips any item that is not an IngredientPreparationDto.
            foreach (var d in ProjectedEntities.OfType<IngredientPreparationDto>())
            {
                _trackedRows.Add(d);
                d.PropertyChanged += OnRowPropertyChanged;
            }
        }

        private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only Actif changes are persisted; other property names are ignored.
            if (e.PropertyName != nameof(IngredientPreparationDto.Actif)) return;
            if (sender is not IngredientPreparationDto d) return;
            // Sends the row's Id and new Actif value; the returned task is discarded, so the
            // handler does not wait.
            _ = _produitsRepository.SetActifAsync(d.Id, d.Actif);
        }

        private void IngredientPreparationViewModel_BeforeValiderNouveau(object? sender, EventArgs e)
        {
            Entity.Id = Guid.NewGuid();
        }

        private async Task LoadFabricantsAsync()
        {
            // A null result leaves the list empty; otherwise entries are added sorted by Nom.
            var f = await _fabricantRepository.GetAllAsync();
            Fabricants.Clear();
            if (f is not null)
                foreach (var item in f.OrderBy(x => x.Nom))
                    Fabricants.Add(new ForeignKeyEntity { Id = item.Id, Value = item.Nom });
        }

        async Task ConsultEntityAction(IngredientPreparationDto? dto)
        {
            if (dto is null) return;
            // Loads only the listed columns, and of the Fabricant only its Id and Nom.
            var ingredient = await _repository.GetProjectedByIdAsync(
                i => new IngredientPreparationSet
                {
                    Id = i.Id,
                    NomCommercial = i.NomCommercial,
                    Description = i.Description,
                    CodeBarre = i.CodeBarre,
                    FormuleChimique = i.FormuleChimique,
                    FabricantId = i.FabricantId,
                    FabricantNav = i.FabricantNav != null
                                    ? new Models.SyncMirror.Fabricant { Id = i.FabricantNav.Id, Nom = i.FabricantNav.Nom }
                                    : null,
                    FormePhysique = i.FormePhysique,
                    UniteMesure = i.UniteMesure
                },
                dto.Id);
            // Cast back to the entity type for DisplayedEntity.
            DisplayedEntity = (IngredientPreparationSet)ingredient;
        }

        static async Task AppCommandAction()
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(IngredientPreparationView));
            });
        }

        /// <summary>
        /// Always true, so Prism reuses this instance on each navigation to the view.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
        public void OnNavigatedTo(NavigationContext navigationContext) { }
    }
}
