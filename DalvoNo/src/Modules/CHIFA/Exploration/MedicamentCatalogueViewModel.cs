/*
 * Read-only catalogue tab for Medicament, keyed by the integer Id. The base EntityViewModel
 * receives the repository, the key selector and a MedicamentCatalogueSearchViewModel over the
 * injected context. CurrentProjector maps each drug to a MedicamentCatalogueEntry. DisplayEntity
 * loads a row's price history through GetTarifsAsync into Tarifs before setting DisplayedEntity,
 * and the static AppCommand opens the tab in TabRegion.
 */
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.Principal;
using DalvoNo.Core.Abstractions;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.CHIFA.Exploration;

[SecureResource("MedicamentCatalogue")]
public class MedicamentCatalogueViewModel : EntityViewModel<Medicament>, IViewModelHeader
{
    private readonly MedicamentCatalogueRepository _medicamentRepository;
    public MedicamentCatalogueViewModel(
        ChifaOfficineContext context,
        MedicamentCatalogueRepository medicamentRepository,
        EntityEditorFactory<Medicament, MedicamentEditorView, MedicamentEditorViewModel>? editorFactory = null)
        : base(medicamentRepository, m => m.Id, searchViewModel: new MedicamentCatalogueSearchViewModel(() => context))
    {
        _medicamentRepository = medicamentRepository;
        // FormeLibelle comes from the related Forme; the price history is not projected and is
        // fetched per row on consult.
        CurrentProjector = m => new MedicamentCatalogueEntry
        {
            NumEnr = m.NumEnr, NomCom = m.NomCom, NomDci = m.NomDci, Dosage = m.Dosage, FormeLibelle = m.Forme.Libelle,
            Conditionnement = m.Conditionnement, TarifRef = m.TarifRef, Taux = m.Taux, Remboursable = m.Remboursable,
            Laboratoire = m.Laboratoire, Pays = m.Pays, CodeMedic = m.CodeMedic, Generic = m.Generic, Medic = m.Medic,
            Tableau = m.Tableau, Observation = m.Observation
        };
        DisplayEntity = new Prism.Commands.DelegateCommand<MedicamentCatalogueEntry>(OnDisplayEntity);
        SecondaryCommands = [];
    }
    private const string SidebarIcon = "pack://application:,,,/Ressources/Icons/MedicamentCatalogueSidebar1.png";

    /// <summary>
    /// Déplie/replie la sous-ligne de détail d'un médicament (chargement des tarifs à la demande).
    /// </summary>
    public Prism.Commands.DelegateCommand<MedicamentCatalogueEntry> DisplayEntity { get; }

    private async Task ConsultAsync(MedicamentCatalogueEntry? row)
    {
        // Click sur l'arrière-plan de la ligne : aucune entité ciblée → sortie silencieuse.
        if (row == null)
            return;
        // Tariffs are looked up by the row's NumEnr, and GetTarifsAsync returns them untracked,
        // ordered by start date with the newest first.
        row.Tarifs = await _medicamentRepository.GetTarifsAsync(row.NumEnr);
        DisplayedEntity = row;
    }

    /// <inheritdoc />
    public string IconParentCommand { get; } = SidebarIcon;

    // ========== IViewModelHeader ==========
    public string Title => "Catalogue médicaments CHIFA";
    public ICommand? PrimaryCommand => null;   // lecture seule, pas de nouvelle entité ici

    public IEnumerable<ICommand> SecondaryCommands { get; }

    private static async Task AppCommandAction()
    {
        // Navigation is dispatched to the UI thread before the region manager is asked for the
        // view.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(MedicamentCatalogueView));
        });
    }
    /// <summary>
    /// Static sidebar entry whose action runs AppCommandAction; Icon1Path repeats the SidebarIcon
    /// path.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new(async () =>
    {
        await AppCommandAction();
    })
    {
        Caption  = "Catalogue médicaments",
        Icon1Path= "pack://application:,,,/Ressources/Icons/MedicamentCatalogueSidebar1.png",
        Icon2Path= "pack://application:,,,/Ressources/Icons/MedicamentCatalogueSidebar2.png",
        ToolTip  = "Consulte le catalogue CHIFA des médicaments et leur historique de tarif de référence"
    };

    /// <summary>
    /// Bridges the Prism command callback to ConsultAsync, which performs the load.
    /// </summary>
    private async void OnDisplayEntity(MedicamentCatalogueEntry? row)
    {
        await ConsultAsync(row);
    }
}
