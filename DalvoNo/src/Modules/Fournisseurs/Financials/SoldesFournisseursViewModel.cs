/*
 * Shows a server-paged list of supplier balance entries, limited to suppliers whose Solde is above
 * zero and further filtered by the search box predicate. Each load clears ProjectedEntities,
 * fetches a count and then one page from the suppliers repository, and adds the rows on the WPF
 * dispatcher. Settling a row asks for confirmation first, then records a cash payment equal to the
 * balance through the payments repository and removes that row locally. The _reloadRequested flag
 * links overlapping load calls, so a load requested during another is replayed after it.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Input;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.Financials;

/// <summary>
/// Tableau de bord des soldes fournisseurs : liste les fournisseurs dont le compte `Solde` est
/// positif (dû envers eux), filtrés par la boîte de recherche, avec pagination côté serveur.
/// </summary>
public class SoldesFournisseursViewModel : EntityViewModel<FournisseurSoldeEntry, Guid>, IViewModelHeader
    {
        private readonly FournisseursRepository _fournisseurRepository;
        private readonly PaiementsFournisseursRepository _paiementsRepository;
        private readonly Prism.Services.Dialogs.IDialogService _dialogService;
        /// <summary>
        /// Set when a load is requested while IsLoading is true, then cleared in the finally block
        /// just before RefreshCommand is replayed.
        /// </summary>
        private bool _reloadRequested;

        public string IconParentCommand => FournisseurFinancialsViewModel.AppCommand.Icon1Path;
        public string Title => "Soldes Fournisseurs";
        public ICommand PrimaryCommand => null;
        public IEnumerable<ICommand> SecondaryCommands { get; }
        public SearchViewModel<FournisseurSet> FournisseursSearchViewModel { get; set; }
        public AppCommand<FournisseurSoldeEntry> SolderFournisseurCommand { get; }
        public SearchViewModel<FournisseurSet> SearchViewModel => FournisseursSearchViewModel;

    public SoldesFournisseursViewModel(
        Repository<FournisseurSoldeEntry, Guid> soldeRepository,
        FournisseursRepository fournisseurBaseRepository,
        PaiementsFournisseursRepository paiementsRepository,
        Prism.Services.Dialogs.IDialogService dialogService,
        SearchViewModel<FournisseurSet> searchViewModel)
        : base(soldeRepository, p => p.Id)
    {
        _fournisseurRepository = fournisseurBaseRepository;
        _paiementsRepository = paiementsRepository;
        _dialogService = dialogService;
        FournisseursSearchViewModel = searchViewModel;
        if (FournisseursSearchViewModel != null)
            FournisseursSearchViewModel.LinqPredicateGenerated += (_, _) => RefreshCommand.Execute();
        SolderFournisseurCommand = new AppCommand<FournisseurSoldeEntry>(async e => await SolderFournisseurActionAsync(e))
        { Caption = "✅", ToolTip = "Solder le compte : enregistrer un paiement égal au solde dû", Resource = "FournisseurFinancials", Action = "Solder" };

        // Runs the first load during construction.
        RefreshCommand.Execute();
        SecondaryCommands = new List<ICommand> { RefreshCommand };
    }

    /// <summary>
    /// Demande confirmation puis enregistre un paiement en espèces du montant exact du
    /// solde — ferme le compte du fournisseur.
    /// </summary>
    private async Task SolderFournisseurActionAsync(FournisseurSoldeEntry entry)
    {
        // A null entry or a balance of zero or less returns without any dialog, since there is
        // nothing to settle.
        if (entry == null || entry.SoldeActuel <= 0)
            return;

        _dialogService.ShowConfirmation(
            $"Voulez-vous solder le fournisseur {entry.NomFournisseur} ({entry.SoldeActuel:N2}) ?",
            "Confirmation",
            result =>
            {
                if (result.Result != Prism.Services.Dialogs.ButtonResult.OK)
                    return;
                // The dialog callback starts the payment without awaiting it, and
                // ExecuteSolderFournisseurAsync reports its own failures.
                _ = ExecuteSolderFournisseurAsync(entry);
            });
    }

    /// <summary>
    /// Enregistre un paiement du montant exact du solde, puis retire la ligne du fournisseur
    /// de la liste.
    /// </summary>
    private async Task ExecuteSolderFournisseurAsync(FournisseurSoldeEntry entry)
    {
        // The amount is the balance shown in the row, for example 1 250,00, paid in cash, with
        // both the payment date and the cashing date set to today.
        var paiement = new PaiementFournisseurSet
        {
            FournisseurId = entry.Id,            
            Montant = entry.SoldeActuel,
            DatePaiement = DateTime.Today,
            DateEncaissement = DateTime.Today,
            ModePaiement = ModePaiement.Cash,
            Notes = "Solde du compte fournisseur"
        };
        try
        {
            await _paiementsRepository.AddAsync(paiement);

        }
        catch (Exception ex)
        {
            // On failure the row stays in the list and no success message is shown.
            _dialogService.ShowMessage($"Échec du solde : {ex.Message}", "Erreur");
            return;
        }

        
        _dialogService.ShowMessage($"✓ Paiement de {entry.SoldeActuel:N2} enregistré — le compte de {entry.NomFournisseur} est soldé.", "Information");
        // Only the local row is removed and no reload runs, so PageCount keeps the value from the
        // last load.
        ProjectedEntities.Remove(entry);
    }


    protected override async Task LoadPagePKables<TResult>(Expression<Func<FournisseurSoldeEntry, TResult>> selector, int pageIndex, Expression<Func<FournisseurSoldeEntry, bool>> predicate, List<object> parameters, string searchOrderby, params string[] includs)
    {
        // A call made while a load is running is remembered and replayed once that load ends, so
        // rapid refreshes cannot fill the list twice.
        if (IsLoading)
        {
            _reloadRequested = true;
            return;
        }
        IsLoading = true;
        ProjectedEntities?.Clear();
        try
        {
            // If there is no search view model or no generated predicate, every supplier matches,
            // and the Solde > 0 condition is then added on top.
            var pred = FournisseursSearchViewModel?.GeneratedLinqPredicate ?? (_ => true);
            pred = PredicateBuilder.AndAlso(pred, f => f.Solde > 0);
            var count = await _fournisseurRepository.GetFournisseurSoldesCountAsync(pred);
            // Ceiling division: with 45 matches and a PageSize of 20, (45 + 19) / 20 gives 3
            // pages.
            PageCount = (count + PageSize - 1) / (PageSize == 0 ? 1 : PageSize);
            var entries = await _fournisseurRepository.GetFournisseurSoldesAsync(pred, pageIndex, PageSize);
            // The rows are added on the application dispatcher after both queries have finished.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                foreach (var entity in entries)
                    ProjectedEntities?.Add(entity);
            });
        }
        catch (Exception ex)
        {
            // Any load error is shown in a message box, and the list stays empty because it was
            // cleared before the try.
            System.Windows.MessageBox.Show(ex.Message);
        }
        finally
        {
            IsLoading = false;
            // Replays one deferred request, however many arrived during the load, because the flag
            // is a single bool.
            if (_reloadRequested)
            {
                _reloadRequested = false;
                RefreshCommand.Execute();
            }
        }
    }
}
