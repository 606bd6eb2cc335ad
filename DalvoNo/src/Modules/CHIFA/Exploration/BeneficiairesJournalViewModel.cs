/*
 * Drives the beneficiary journal tab. List rows are projected from beneficiaries with a composite
 * id of insured number and rank. The display command loads a row's invoices and attestations on
 * demand, then makes that row the displayed entity. A static sidebar command opens the tab by
 * navigating the tab region on the UI dispatcher.
 */
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>
/// Journal des bénéficiaires / assurés CHIFA : liste identifiée par la clé
/// naturelle NumAssure + RangAd, puis détail (factures + attestations MC).
/// </summary>
[SecureResource("BeneficiairesJournal")]
public class BeneficiairesJournalViewModel : EntityViewModel<Beneficiaire, string>, IViewModelHeader
{
    private const string SidebarIcon = "pack://application:,,,/Ressources/Icons/ClientsSidebar1.png";
    private readonly BeneficiaireRepository _beneficiaireRepository;

    public DelegateCommand<BeneficiaireJournalEntry> DisplayEntity { get; }

    public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
    {
        Caption = "Bénéficiaires",
        Icon1Path = "pack://application:,,,/Ressources/Icons/ClientsSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/ClientsSidebar2.png",
        ToolTip = "Consulte les assurés CHIFA et leurs factures/attestations"
    };

    public BeneficiairesJournalViewModel(BeneficiaireRepository beneficiaireRepository, Func<ChifaOfficineContext> dbContextFactory)
        : base(beneficiaireRepository, b => b.NumAssure,
            searchViewModel: new BeneficiaireSearchViewModel(dbContextFactory, new BeneficiaireFixedCriterionDefinitionFactory()))
    {
        _beneficiaireRepository = beneficiaireRepository;
        // The row Id joins number and rank with a dash, so 123 with rank 01 gives "123-01" and two
        // ranks of one insured number stay separate rows.
        CurrentProjector = b => new BeneficiaireJournalEntry
        {
            Id = b.NumAssure + "-" + b.RangAd, NumAssure = b.NumAssure, RangAd = b.RangAd, Nom = b.Nom, Prenom = b.Prenom,
            NbFactures = b.Factures.Count
        };
        DisplayEntity = new DelegateCommand<BeneficiaireJournalEntry>(OnDisplayEntity);
        SecondaryCommands = [];
    }

    public string IconParentCommand => SidebarIcon;
    public string Title => "Bénéficiaires / Assurés";
    public ICommand PrimaryCommand => null;
    public IEnumerable<ICommand> SecondaryCommands { get; }

    private async Task ConsultAsync(BeneficiaireJournalEntry row)
    {
        // A null row, such as a command fired with nothing selected, does nothing.
        if (row == null) return;
        // Both sub-lists are filled one query after the other before DisplayedEntity is set, so
        // the detail opens already populated.
        row.Factures = await _beneficiaireRepository.GetFacturesAsync(row.NumAssure, row.RangAd);
        row.Attestations = await _beneficiaireRepository.GetAttestationsAsync(row.NumAssure);
        DisplayedEntity = row;
    }

    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(BeneficiairesJournalView)));
    }

    /// <summary>
    /// async void because the command delegate returns no task; it only forwards to ConsultAsync.
    /// </summary>
    private async void OnDisplayEntity(BeneficiaireJournalEntry row)
    {
        await ConsultAsync(row);
    }
}
