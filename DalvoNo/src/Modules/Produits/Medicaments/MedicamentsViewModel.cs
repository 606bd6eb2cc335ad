/*
 * Lists medicine records as MedicamentDto rows and loads four lookup lists (DCI, form,
 * manufacturer, brand) in the background to fill the rows' display names. Each time the projected
 * rows are replaced, row subscriptions are rebuilt and names are resolved again. Names are also
 * resolved when the lookups arrive, so rows get their names whether the rows or the lookups come
 * first. Turning Actif on or off in a row is written through the products repository without
 * waiting for the result. A static AppCommand opens this view in the tab region.
 */
using Prism.Regions;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.Produits.Medicaments;

/// <summary>
/// ViewModel de la liste des médicaments.
/// </summary>
[SecureResource("Medicaments")]
public class MedicamentsViewModel : EntityViewModel<SPMedicament, Guid>, INavigationAware, IViewModelHeader
{
    private readonly Repository<DCI> _dciRepository;
    private readonly Repository<Forme> _formeRepository;
    private readonly Repository<Fabricant> _fabricantRepository;
    private readonly Repository<NomMarque> _nomMarqueRepository;
    private readonly ProduitsRepository _produitsRepository;

    public MedicamentsViewModel(Repository<SPMedicament, Guid> repository,
        DalvoNo.Core.Searching.SearchViewModel<SPMedicament> searchViewModel,
        Repository<DCI> dciRepository, Repository<Forme> formeRepository, Repository<Fabricant> fabricantRepository,
        Repository<NomMarque> nomMarqueRepository, ProduitsRepository produitsRepository)
        : base(repository, m => m.Id, searchViewModel: searchViewModel)
    {
        _dciRepository = dciRepository;
        _formeRepository = formeRepository;
        _fabricantRepository = fabricantRepository;
        _nomMarqueRepository = nomMarqueRepository;
        _produitsRepository = produitsRepository;
        ConsultEntityCommand = new Prism.Commands.DelegateCommand<MedicamentDto>(async dto => await ConsultEntityAction(dto));
        // Initialize sets the projector and starts the refresh before the CollectionChanged
        // handler on the next line is attached.
        Initialize();
        ProjectedEntities.CollectionChanged += (_, _) => OnProjectedChanged();
    }

    public ICommand ConsultEntityCommand { get; }

    /// <summary>
    /// Rows are projected to MedicamentDto; the lookups load in the background and name the rows
    /// once they arrive.
    /// </summary>
    private void Initialize()
    {
        // Only scalar fields and the manufacturer name are copied here, with an empty name when
        // Fabricant is null; DCI, form and brand names come from the lookups through
        // HydrateFkNames.
        CurrentProjector = m => new MedicamentDto
        {
            Id = m.Id, Actif = m.Actif, QteStock = m.QteStock, NomCommercial = m.NomCommercial,
            Description = m.Description, CodeBarre = m.CodeBarre, Dosage = m.Dosage, DCIId = m.DCIId,
            FormeId = m.FormeId, FabricantId = m.FabricantId, FabricantNom = m.Fabricant != null ? m.Fabricant.Nom : string.Empty,
            NomMarqueId = m.NomMarqueId, CodeCNAS = m.CodeCNAS, NumeroEnregistrement = m.NumeroEnregistrement,
            Conditionnement = m.Conditionnement, NbrUnitesParConditionnement = m.NbrUnitesParConditionnement,
            TarifRef = m.TarifRef, TauxRemboursement = m.TauxRemboursement, Remboursable = m.Remboursable,
            EstGenerique = m.EstGenerique, Pays = m.Pays, IsLocal = m.IsLocal, Generic = m.Generic
        };
        // The task is discarded, so the lookups load alongside the first refresh instead of
        // delaying it.
        _ = LoadLookupsAsync();
        RefreshCommand.Execute();
    }

    public string IconParentCommand => AppCommand.Icon1Path;

    public string Title => "Médicaments";

    public ICommand? PrimaryCommand => null;

    public IEnumerable<ICommand> SecondaryCommands { get; set; } = null!;

    public ObservableCollection<DCI> DCIs { get; } = [];
    public ObservableCollection<Forme> Formes { get; } = [];
    public ObservableCollection<Fabricant> Fabricants { get; } = [];
    public ObservableCollection<NomMarque> NomMarques { get; } = [];

    /// <summary>
    /// Déclenché à chaque remise des lignes (ré-abonnement au toggle Actif + résolution des noms FK).
    /// </summary>
    private void OnProjectedChanged()
    {
        // Old rows are unsubscribed before the list is cleared; without this, a row kept across
        // refreshes would get a second handler and send SetActifAsync twice for one toggle.
        foreach (var row in _trackedRows)
            row.PropertyChanged -= OnRowPropertyChanged;
        _trackedRows.Clear();

        foreach (var row in ProjectedEntities.OfType<MedicamentDto>())
        {
            _trackedRows.Add(row);
            row.PropertyChanged += OnRowPropertyChanged;
        }
        HydrateFkNames();
    }

    private readonly List<MedicamentDto> _trackedRows = [];

    private void OnRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only Actif changes are written, so setting DCINom and the other names during hydration
        // never causes a repository call.
        if (e.PropertyName != nameof(MedicamentDto.Actif) || sender is not MedicamentDto dto)
            return;
        _ = _produitsRepository.SetActifAsync(dto.Id, dto.Actif);
    }

    private void HydrateFkNames()
    {
        foreach (var entity in ProjectedEntities)
        {
            if (entity is not MedicamentDto dto)
                continue;
            // If DCIId 12 is not yet in DCIs, the row shows "#12"; an id of 0 or less shows an
            // empty name. When the lookups load, the second hydration replaces "#12" with the real
            // name.
            dto.DCINom = DCIs.FirstOrDefault(d => d.Id == dto.DCIId)?.Nom ?? (dto.DCIId > 0 ? $"#{dto.DCIId}" : string.Empty);
            dto.FormeNom = Formes.FirstOrDefault(f => f.Id == dto.FormeId)?.Nom ?? (dto.FormeId > 0 ? $"#{dto.FormeId}" : string.Empty);
            // NomMarqueId can be null: null gives an empty name, and any id with no match gives
            // "#id", whatever its sign.
            dto.NomMarqueNom = dto.NomMarqueId is { } nmId
                ? NomMarques.FirstOrDefault(n => n.Id == nmId)?.Nom ?? $"#{nmId}"
                : string.Empty;
        }
    }

    private async Task LoadLookupsAsync()
    {
        // The four loads run one after another, and the collections are replaced only after all
        // four have returned.
        var dcis = await _dciRepository.GetAllAsync();
        var formes = await _formeRepository.GetAllAsync();
        var fabricants = await _fabricantRepository.GetAllAsync();
        var nomMarques = await _nomMarqueRepository.GetAllAsync();

        // The bound ObservableCollections are changed on the UI thread, and hydration runs last so
        // every lookup is filled before names are resolved.
        Application.Current.Dispatcher.Invoke(() =>
        {
            DCIs.Clear();
            foreach (var d in dcis.OrderBy(x => x.Nom))
                DCIs.Add(d);
            Formes.Clear();
            foreach (var f in formes.OrderBy(x => x.Nom))
                Formes.Add(f);
            Fabricants.Clear();
            foreach (var fab in fabricants.OrderBy(x => x.Nom))
                Fabricants.Add(fab);
            NomMarques.Clear();
            foreach (var n in nomMarques.OrderBy(x => x.Nom))
                NomMarques.Add(n);
            
            HydrateFkNames();
        });
    }

    private async Task ConsultEntityAction(MedicamentDto dto)
    {
        // A null selection is ignored. The full entity is read again from the repository because
        // the DTO holds only the projected fields.
        if (dto is not null)
            DisplayedEntity = await _repository.GetFirstOrDefaultAsync(m => m.Id == dto.Id);
    }

    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(MedicamentsView)));
    }

    public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
    {
        Caption = "Médicaments",
        Icon1Path = "pack://application:,,,/Ressources/Icons/MedicamentsSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/MedicamentsSidebar2.png",
        ToolTip = "Ouvre le catalogue des médicaments"
    };

    /// <summary>
    /// Returning true lets Prism reuse this instance whenever the view is navigated to again.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
    }
}
