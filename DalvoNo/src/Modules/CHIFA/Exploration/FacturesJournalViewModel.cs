/*
 * Read-only tab listing the CHIFA invoice journal, keyed by NumFact. The base EntityViewModel
 * receives the exploration repository, the key selector and the Importation invoice search view
 * model built over the injected context. CurrentProjector maps each Facture to a
 * FactureJournalEntry. DisplayEntity fetches a row's lines through GetLignesAsync into Lignes and
 * then makes the row DisplayedEntity, while the static AppCommand opens the tab in TabRegion.
 */
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.Principal;
using DalvoNo.Core.Abstractions;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.CHIFA.Exploration;

[SecureResource("FacturesJournal")]
public class FacturesJournalViewModel : EntityViewModel<Facture, string>, IViewModelHeader
{
    private readonly FactureExplorationRepository _factureRepository;
    public FacturesJournalViewModel(
        ChifaOfficineContext context,
        FactureExplorationRepository factureRepository,
        EntityEditorFactory<Facture, string, FactureEditorView, FactureEditorViewModel>? editorFactory = null)
        : base(factureRepository, f => f.NumFact, searchViewModel: new Importation.FactureChifaSearchViewModel(() => context))
    {
        _factureRepository = factureRepository;
        // The projection reads the related Beneficiaire and counts DetailFacts, so NbLignes is
        // known for every row while the full lines are fetched only on consult.
        CurrentProjector = f => new FactureJournalEntry
        {
            Id = f.NumFact, NumFact = f.NumFact, DateFact = f.DateFact, NumAssure = f.NumAssure, RangAd = f.RangAd,
            BeneficiaireNom = f.Beneficiaire.Nom, BeneficiairePrenom = f.Beneficiaire.Prenom, NumBord = f.NumBord,
            CodeCentre = f.CodeCentre, Etat = f.Etat, Prescripteur = f.Prescripteur, DateSoin = f.DateSoin,
            MontFact = f.MontFact, MontAs = f.MontAs, MontOff = f.MontOff, NbLignes = f.DetailFacts.Count
        };
        DisplayEntity = new Prism.Commands.DelegateCommand<FactureJournalEntry>(OnDisplayEntity);
        SecondaryCommands = [];
    }
    private const string SidebarIcon = "pack://application:,,,/Ressources/Icons/ChifaFacturesSidebar1.png";

    /// <summary>Déplie/replie la sous-ligne de détail d'une facture et la charge à la demande.</summary>
    public Prism.Commands.DelegateCommand<FactureJournalEntry> DisplayEntity { get; }

    private async Task ConsultAsync(FactureJournalEntry? row)
    {
        // Click sur l'arrière-plan de la ligne : aucune entité ciblée → sortie silencieuse.
        if (row == null)
            return;
        // Each consult queries the repository again and replaces Lignes, whose setter raises
        // PropertyChanged on the entry; only then does the row become DisplayedEntity.
        row.Lignes = await _factureRepository.GetLignesAsync(row.NumFact!);
        DisplayedEntity = row;
    }

    /// <inheritdoc />
    public string IconParentCommand { get; } = SidebarIcon;

    // ========== IViewModelHeader ==========
    public string Title => "Journal des factures CHIFA";
    public ICommand? PrimaryCommand => null;   // lecture seule, pas de nouvelle entité ici

    public IEnumerable<ICommand> SecondaryCommands { get; }

    private static async Task AppCommandAction()
    {
        // RequestNavigate is called through the application dispatcher so the region change
        // happens on the UI thread.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(FacturesJournalView));
        });
    }
    public static AppCommand AppCommand { get; set; } = new(async () =>
    {
        await AppCommandAction();
    })
    {
        Caption  = "Journal factures",
        Icon1Path= "pack://application:,,,/Ressources/Icons/ChifaFacturesSidebar1.png",
        Icon2Path= "pack://application:,,,/Ressources/Icons/ChifaFacturesSidebar2.png",
        ToolTip  = "Consulte le journal des factures CHIFA envoyées à la caisse"
    };

    /// <summary>
    /// Bridges the Prism command callback to the awaited ConsultAsync.
    /// </summary>
    private async void OnDisplayEntity(FactureJournalEntry? row)
    {
        await ConsultAsync(row);
    }
}
