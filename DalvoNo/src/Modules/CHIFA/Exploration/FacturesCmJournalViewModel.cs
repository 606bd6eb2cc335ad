/*
 * Read-only tab listing medical-control invoices (FactureCm) keyed by NumFact. The base
 * EntityViewModel receives the repository, the key selector and a search view model built over the
 * injected context. CurrentProjector then maps each entity to a FactureCmJournalEntry row. The
 * DisplayEntity command loads a clicked row's lines through FactureCmRepository.GetLignesAsync
 * into row.Lignes before making it DisplayedEntity, and the static AppCommand opens this view in
 * the TabRegion.
 */
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.Principal;
using DalvoNo.Core.Abstractions;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.CHIFA.Exploration;

[SecureResource("FacturesCmJournal")]
public class FacturesCmJournalViewModel : EntityViewModel<FactureCm, string>, IViewModelHeader
{
    private readonly FactureCmRepository _factureCmRepository;
    public FacturesCmJournalViewModel(
        ChifaOfficineContext context,
        FactureCmRepository factureCmRepository,
        EntityEditorFactory<FactureCm, string, FactureCmEditorView, FactureCmEditorViewModel>? editorFactory = null)
        : base(factureCmRepository, f => f.NumFact, searchViewModel: new FactureCmSearchViewModel(() => context))
    {
        _factureCmRepository = factureCmRepository;
        // Only header fields are projected; the lines are not part of the projection and are
        // fetched per row in ConsultAsync.
        CurrentProjector = f => new FactureCmJournalEntry
        {
            Id = f.NumFact, NumFact = f.NumFact, DateFact = f.DateFact, DateCm = f.DateCm, NumAssure = f.NumAssure,
            RangAd = f.RangAd, CodeCentre = f.CodeCentre, NumBord = f.NumBord, RefCm = f.RefCm, DecisionCm = f.DecisionCm,
            MotifCm = f.MotifCm, MontFact = f.MontFact, MontAs = f.MontAs, Etat = f.Etat
        };
        DisplayEntity = new Prism.Commands.DelegateCommand<FactureCmJournalEntry>(OnDisplayEntity);
        SecondaryCommands = [];
    }

    private const string SidebarIcon = "pack://application:,,,/Ressources/Icons/FacturesCmSidebar1.png";

    /// <summary>Déplie/replie les lignes de décision d'une facture CM et les charge à la demande.</summary>
    public Prism.Commands.DelegateCommand<FactureCmJournalEntry> DisplayEntity { get; }

    private async Task ConsultAsync(FactureCmJournalEntry? row)
    {
        // Click sur l'arrière-plan de la ligne : aucune entité ciblée → sortie silencieuse.
        if (row == null)
            return;
        // Lignes is assigned before DisplayedEntity, so the row already carries its lines when it
        // becomes the displayed entity.
        row.Lignes = await _factureCmRepository.GetLignesAsync(row.NumFact!);
        DisplayedEntity = row;
    }

    /// <inheritdoc />
    public string IconParentCommand { get; } = SidebarIcon;

    // ========== IViewModelHeader ==========
    public string Title => "Factures Contrôle Médical";
    public ICommand? PrimaryCommand => null;   // lecture seule, pas de nouvelle entité ici

    public IEnumerable<ICommand> SecondaryCommands { get; }

    private static async Task AppCommandAction()
    {
        // The navigation runs through the application dispatcher, so the region change happens on
        // the UI thread whichever thread invokes the command.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(FacturesCmJournalView));
        });
    }
    public static AppCommand AppCommand { get; set; } = new(async () =>
    {
        await AppCommandAction();
    })
    {
        Caption  = "Factures CM",
        Icon1Path= "pack://application:,,,/Ressources/Icons/FacturesCmSidebar1.png",
        Icon2Path= "pack://application:,,,/Ressources/Icons/FacturesCmSidebar2.png",
        ToolTip  = "Consulte les factures de contrôle médical et leurs décisions d'accord/rejet"
    };

    /// <summary>
    /// Bridges the synchronous Prism command callback to ConsultAsync, which does the loading.
    /// </summary>
    private async void OnDisplayEntity(FactureCmJournalEntry? row)
    {
        await ConsultAsync(row);
    }
}
