/*
 * Supplier goods-receipt journal tab built on EntityJournal. It hides financial discounts through
 * BaseFilter and the search's injected predicate, and swaps the inherited delete for a guarded
 * one. It also adds due-date editing, invoice import, labels and closing actions to the secondary
 * commands. A detached task reloads the ids of entries with a commented line and recomputes each
 * displayed entry's HasAnyReclamation; it runs at construction and whenever the screen returns to
 * the None state. Consulting a row loads its sheet into DisplayedEntity with the per-line commands
 * attached.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Core.Exceptions;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Stock.Cloture;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Transfert;
using DalvoNo.Infrastructure;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs;

/// <summary>
/// Journal des entrées de marchandises fournisseurs. Signal de réclamation
/// des entrées et de leurs lignes (cf. HasAnyReclamation).
/// Partial class :
/// - EntreeFournisseurJournalViewModel.Etiquettes.cs : étiquettes-prix de l’entrée
///   (ligne, toutes, vrac — aperçu/impression)
/// - EntreeFournisseurJournalViewModel.Import.cs : import de facture PDF.
/// </summary>
[SecureResource("EntreeFournisseurJournal")]
public partial class EntreeFournisseurJournalViewModel : EntityJournal<EntreeFournisseurSet>, IViewModelHeader
{
    /// <summary>
    /// A single expression instance serves both the list's BaseFilter and the search
    /// InjectedAndPredicate, so both hide financial discounts by the same rule.
    /// </summary>
    private static readonly System.Linq.Expressions.Expression<Func<EntreeFournisseurSet, bool>> _excludeRemisesFinancieres = ef => !ef.IsRemiseFinanciere;

    /// <summary>
    /// Ids of entries having at least one line with a reclamation. It stays null until the first
    /// detached refresh assigns it, and it is read only after that assignment.
    /// </summary>
    private HashSet<int> _idsWithLigneReclamation = null!;
    /// <summary>
    /// True while a reclamation refresh runs; a refresh requested meanwhile returns at once instead
    /// of waiting or queuing.
    /// </summary>
    private bool _refreshingFlags;
    private readonly ICriticalActionGate _gate;
    private readonly IDialogService _dialogService;
    private readonly IErrorHandler _errorHandler;
    private readonly IPrintPreviewService _printPreviewService;

    public ICommand SaveLigneReclamationCommand { get; }

    /// <summary>
    /// The same collection is attached to every detail sheet loaded by AfficherFicheAsync, giving
    /// each line its barcode and transfer actions.
    /// </summary>
    public IEnumerable<ICommand> LotBarcodeActionsCommands { get; }

    public DelegateCommand<EntreeFournisseurSet> DisplayEntity { get; }

    /// <summary>
    /// Static sidebar entry: it needs no view-model instance because its action only requests
    /// navigation to the journal view.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new(
        async () => await AppCommandAction())
    {
        Caption = "Entrées fournisseurs",
        Icon1Path = "pack://application:,,,/Ressources/Icons/EntreesFournisseursSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/EntreesFournisseursSidebar2.png",
        ToolTip = "Ouvre le journal des entrées de marchandises fournisseurs",
    };

    /// <summary>
    /// Le journal masque les remises financières : filtre imposé sur
    /// l’InjectedAndPredicate, sans toucher au filtre visible de l’utilisateur.
    /// </summary>
    private void EntreeFournisseurJournalViewModel_EntityModelCreated(object? sender, EventArgs e)
    {
        // Only an empty predicate is filled. Running this after every generated predicate
        // therefore puts the filter back if it was cleared, without ever replacing a predicate
        // already set.
        if (SearchViewModel.InjectedAndPredicate is null)
        {
            SearchViewModel.InjectedAndPredicate = _excludeRemisesFinancieres;
        }
    }

    public EntreeFournisseurJournalViewModel(EntreeFournisseurRepository repository,
        IDialogService dialogService,
        ILogger<EntreeFournisseurJournalViewModel> logger,
        IErrorHandler errorHandler,
        IPrintPreviewService printPreviewService,
        ICriticalActionGate gate) : base(repository, dialogService, logger, errorHandler)
    {
        _gate = gate;
        _dialogService = dialogService;
        _errorHandler = errorHandler;
        _printPreviewService = printPreviewService;

        DisplayEntity = new DelegateCommand<EntreeFournisseurSet>(ConsultEntity);
        SaveLigneReclamationCommand = new DelegateCommand<LigneEntreeSet?>(SaveLigneReclamation);
        // The four label commands are get-only properties declared in the labels part of this
        // class, so they can only be assigned here in the constructor.
        PreviewBarecodeCommand = new AppCommand<LigneEntreeSet?>(PreviewBarcodeAction) { Caption = "Aperçu code-barres" };
        PrintBarecodeCommand = new AppCommand<LigneEntreeSet?>(PrintBarcodeAction) { Caption = "Imprimer code-barres" };
        PreviewVracBarecodeCommand = new AppCommand<LigneEntreeSet?>(PreviewVracBarcodeAction) { Caption = "Aperçu étiquette vrac" };
        PrintVracBarecodeCommand = new AppCommand<LigneEntreeSet?>(PrintVracBarcodeAction) { Caption = "Imprimer étiquette vrac" };
        // The transfer command exists only in this array, so moving a line is reachable solely
        // from a line of the detail sheet.
        LotBarcodeActionsCommands = new ICommand[]
        {
            PreviewBarecodeCommand, PrintBarecodeCommand, PreviewVracBarecodeCommand, PrintVracBarecodeCommand,
            new AppCommand<LigneEntreeSet?>(TransfererVersEntree) { Caption = "Déplacer vers une autre entrée" },
        };
        // La suppression passe par la garde (entrée clôturée, lots déjà vendus, confirmation).
        SuppressionCommand = new AppCommand<IPKable<int>>(SupprimerAvecGarde)
        {
            Caption = "Supprimer",
            Icon1Path = "pack://application:,,,/Ressources/Icons/Delete.png",
            Resource = "EntreeFournisseurJournal",
            Action = "Delete",
        };
        // The first filter drops the new SuppressionCommand by reference and the second drops an
        // inherited delete captioned Supprimer. The guarded delete is then appended once, followed
        // by the labels, due-date, import and closing actions. The closing actions refresh the
        // journal after they run.
        SecondaryCommands = SecondaryCommands.Where(EstAutreQueSuppression)
            .Where(c => c is not AppCommand<IPKable<int>> { Caption: "Supprimer" })
            .Concat(new ICommand[]
            {
                SuppressionCommand,
                new AppCommand<IPKable>(ImprimerEtiquettes) { Caption = "Étiquettes" },
                new AppCommand(ModifierEcheance) { Caption = "Modifier l'échéance" },
                new AppCommand(ImporterFacture) { Caption = "Importer une facture" },
            })
            .Concat(ActionsClotureEntree.Creer(() => { RefreshCommand.Execute(); return Task.CompletedTask; }))
            .ToList();

        // When a search model exists, the predicate is applied now, before any search, and again
        // after each LinqPredicateGenerated event.
        if (SearchViewModel != null)
        {
            EntreeFournisseurJournalViewModel_EntityModelCreated(this, EventArgs.Empty);
            SearchViewModel.LinqPredicateGenerated += EntreeFournisseurJournalViewModel_EntityModelCreated;
        }
        // The journal's own list (Actualiser, opening) hides financial discounts too, and its rows
        // carry their supplier, which NomFournisseur reads.
        BaseFilter = _excludeRemisesFinancieres;
        Includs = new[] { nameof(EntreeFournisseurSet.Fournisseur) };
        // Listens to its own state changes so the reclamation flags are recomputed on return to
        // the initial state.
        PropertyChanged += OnEntityViewModelStateChanged;
        // Not awaited: the journal opens immediately and the reclamation flags appear once the
        // load finishes.
        TacheDetachee.Lancer(RefreshReclamationFlagsAsync, "pastilles réclamation (chargement)");
    }

    /// <summary>
    /// These async void wrappers let Task-returning methods back the void command handlers; the
    /// wrapped methods catch their own errors where shown below.
    /// </summary>
    private async void SaveLigneReclamation(LigneEntreeSet? le)
    {
        await SaveLigneReclamationAsync(le);
    }

    private void PreviewVracBarcodeAction(LigneEntreeSet? le)
    {
        PrintOuApercuVrac(le, apercu: true);
    }

    private void PrintVracBarcodeAction(LigneEntreeSet? le)
    {
        PrintOuApercuVrac(le, apercu: false);
    }

    private async void TransfererVersEntree(LigneEntreeSet? le)
    {
        // TransfererVersEntreeAsync checks the line for null itself and returns.
        await TransfererVersEntreeAsync(le!);
    }

    private async void SupprimerAvecGarde(IPKable<int>? entree)
    {
        await SupprimerAvecGardeAsync(entree);
    }

    private bool EstAutreQueSuppression(ICommand command)
    {
        // A reference comparison, so only this exact command instance is removed, not others
        // sharing its caption.
        return !ReferenceEquals(command, SuppressionCommand);
    }

    private async void ConsultEntity(EntreeFournisseurSet? record)
    {
        await ConsultEntityActionAsync(record);
    }

    /// <summary>
    /// De retour à l’état initial de l’écran, les pastilles de réclamation
    /// sont recalculées en tâche détachée.
    /// </summary>
    private void OnEntityViewModelStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the property EntityViewModelState reaching None triggers a refresh; every other
        // property change is ignored.
        if (e.PropertyName == nameof(EntityViewModelState) && EntityViewModelState == EntityViewModelState.None)
        {
            TacheDetachee.Lancer(RefreshReclamationFlagsAsync, "pastilles réclamation (rafraîchissement)");
        }
    }

    #region Modification de l’échéance

    private async void ModifierEcheance()
    {
        // A refusal from the gate ends the action silently, before the selection is even read.
        if (!await _gate.RequireAsync("EntreeFournisseurJournal", "ModifierEcheance"))
        {
            return;
        }

        await ModifierEcheanceActionAsync();
    }

    /// <summary>
    /// Fixe la même échéance sur toutes les factures cochées du journal, qui peuvent
    /// venir de plusieurs fournisseurs et de plusieurs mois, et annonce le nombre de
    /// factures modifiées.
    /// </summary>
    private async Task ModifierEcheanceActionAsync()
    {
        // Works on the checked rows among the projected entities, so only entries currently loaded
        // in the journal can be changed.
        var selection = ProjectedEntities.OfType<EntreeFournisseurSet>().Where(ef => ef.IsSelected).ToList();
        if (selection.Count == 0)
        {
            MessageBox.Show("Cochez d'abord, dans la liste, les factures dont vous voulez changer l'échéance.",
                "Modifier l'échéance", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Un seul fournisseur et un seul mois : proposer l’échéance calculée avec le
        // délai du fournisseur ; sinon la première échéance déjà saisie, ou aujourd’hui.
        var fournisseurs = selection.Select(ef => ef.FournisseurId).Distinct().ToList();
        // Normalising to the first of the month merges entries of the same month. The sorted list
        // then gives the first and last months used in the summary.
        var mois = selection.Select(ef => new DateTime(ef.DateEntree.Year, ef.DateEntree.Month, 1))
            .Distinct().OrderBy(d => d).ToList();
        DateTime? propose = null;
        // A computed proposal needs one supplier (for the delay) and one month (for the month
        // end). Example: a 31-day month and a 30-day delay propose the month's last day plus 30
        // days. A delay of zero or less makes Calculer return null.
        if (fournisseurs.Count == 1 && mois.Count == 1)
        {
            var delai = await ((EntreeFournisseurRepository)_repository).GetDelaiEcheanceJoursAsync(fournisseurs[0]);
            propose = EcheanceFournisseurCalculator.Calculer(mois[0], delai);
        }
        // Fallback order: the computed proposal, then the first selected entry that already has a
        // due date, then today. The value passed to the dialog is therefore never null.
        var valeur = propose ?? selection.Select(ef => ef.Echeance).FirstOrDefault(d => d.HasValue)
              ?? DateTime.Today;
        propose = valeur;

        var parameters = new DialogParameters
        {
            { "Nombre", selection.Count },
            { "Resume", ResumerSelection(selection, mois) },
            { "Echeance", propose }
        };
        // The callback runs when the dialog closes and uses the selection list built above, not
        // the check boxes as they stand at that moment.
        _dialogService.ShowDialog("ModifierEcheanceView", parameters, async result =>
        {
            if (result.Result != ButtonResult.OK)
            {
                return;
            }
            // The date comes back from the dialog and may differ from the proposed one.
            var echeance = result.Parameters.GetValue<DateTime>("Echeance");
            try
            {
                // The repository's count of modified invoices drives the message, rather than the
                // size of the selection.
                var modifiees = await ((EntreeFournisseurRepository)_repository)
                    .AppliquerEcheanceAsync(selection.Select(ef => ef.Id), echeance);
                // Checks are cleared so the next bulk change starts from an empty selection.
                foreach (var ef in selection)
                {
                    ef.IsSelected = false;
                }
                RefreshCommand.Execute();
                // A count of 0 or 1 both produce the singular wording.
                _dialogService.ShowSuccess(modifiees <= 1
                    ? $"Échéance du {echeance:dd/MM/yyyy} appliquée à 1 facture."
                    : $"Échéance du {echeance:dd/MM/yyyy} appliquée à {modifiees} factures.", "Succès");
            }
            catch (Exception ex)
            {
                // Errors are routed to the shared handler, so the async dialog callback does not
                // let them escape.
                _errorHandler.Handle(ex, "Modifier l'échéance");
            }

        }, "MessageBoxView");
    }

    /// <summary>
    /// Builds the dialog header. The supplier part is the single name, "N fournisseurs" or the
    /// generic word when no name is filled. The period is the month and year for one month,
    /// otherwise first and last month as MM/yyyy. Example: three suppliers over two months give "3
    /// fournisseurs · achats de MM/yyyy → MM/yyyy". It expects mois sorted and non-empty, which the
    /// caller guarantees.
    /// </summary>
    private static string ResumerSelection(List<EntreeFournisseurSet> selection, List<DateTime> mois)
    {
        var fournisseurs = selection.Select(ef => ef.NomFournisseur).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        // French month names regardless of the machine's culture; only the single-month branch
        // uses them.
        var culture = new System.Globalization.CultureInfo("fr-FR");
        var qui = fournisseurs.Count switch { 0 => "Fournisseurs", 1 => fournisseurs[0], _ => $"{fournisseurs.Count} fournisseurs" };
        var quand = mois.Count == 1 ? mois[0].ToString("MMMM yyyy", culture) : $"{mois[0]:MM/yyyy} → {mois[^1]:MM/yyyy}";
        return qui + " · achats de " + quand;
    }

    #endregion

    /// <summary>
    /// Ouvre le journal des entrées fournisseurs dans la région des onglets.
    /// </summary>
    private static async Task AppCommandAction()
    {
        // Marshals the navigation request onto the UI thread, wherever the static command is
        // invoked from.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion",
                "EntreeFournisseurJournalView");
        });
    }

    /// <summary>
    /// Charge l’ensemble des entrées ayant au moins une ligne porteuse
    /// d’une réclamation.
    /// </summary>
    private async Task InitHashSetAsync()
    {
        _idsWithLigneReclamation = await ((EntreeFournisseurRepository)_repository).GetEntryIdsWithLigneReclamationAsync();
    }

    /// <summary>
    /// Recharge l’ensemble puis recalcule le signal HasAnyReclamation
    /// de chaque entrée affichée : garde contre un drapeau devenu périmé.
    /// </summary>
    private async Task RefreshReclamationFlagsAsync()
    {
        // Re-entrancy guard: overlapping triggers from the constructor and state changes run at
        // most one refresh at a time.
        if (_refreshingFlags)
        {
            return;
        }

        _refreshingFlags = true;
        try
        {
            _idsWithLigneReclamation = await ((EntreeFournisseurRepository)_repository).GetEntryIdsWithLigneReclamationAsync();
            // The id set is fetched asynchronously, then flags are written on the UI thread, where
            // the row converter reads HasAnyReclamation.
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var projeté in ProjectedEntities.OfType<EntreeFournisseurSet>())
                {
                    // An entry is flagged by its own reclamation text or by any of its lines.
                    // Recomputing both lets a cleared reclamation remove the highlight.
                    projeté.HasAnyReclamation = !string.IsNullOrEmpty(projeté.Reclamation)
                        || _idsWithLigneReclamation.Contains(projeté.Id);
                }
            });
        }
        finally
        {
            // Reset in finally, so a failed load does not block every later refresh.
            _refreshingFlags = false;
        }
    }

    /// <summary>
    /// Suppression depuis le journal : refusée pour une entrée clôturée ou dont
    /// des lots ont déjà été vendus, sinon soumise à confirmation.
    /// </summary>
    private async Task SupprimerAvecGardeAsync(IPKable<int>? entree)
    {
        if (entree is null) return;

        // A true result means the closed entry was refused, and deletion stops here.
        if (await ActionsClotureEntree.RefuserSiClotureeAsync(entree.Id)) { return; }
        // Requests the total number of sold lots together with at most 5 examples to list.
        var (nbLots, exemples) = await ((EntreeFournisseurRepository)_repository).LotsDejaVendusAsync(entree.Id, 5);
        if (nbLots > 0)
        {
            var liste = string.Join(Environment.NewLine, exemples.Select(e => $"  • {e}"));
            // Example: 8 sold lots with 5 listed add a final line for the 3 others.
            if (nbLots > exemples.Count)
            {
                liste += $"{Environment.NewLine}  • … et {nbLots - exemples.Count} autre(s)";
            }
            _dialogService.ShowWarning(
                $"{nbLots} lot(s) de cette entrée ont déjà été vendus :{Environment.NewLine}{liste}{Environment.NewLine}{Environment.NewLine}" +
                "La supprimer effacerait des lots auxquels des ventes se rattachent." +
                $"{Environment.NewLine}Corrigez les quantités ou les prix de l'entrée plutôt que de la supprimer ; " +
                "pour annuler une réception entière, passez par un retour fournisseur.",
                "Suppression impossible");
            return;
        }

        // Deletion happens only if the confirmation returns OK; cancelling leaves the entry
        // untouched.
        _dialogService.ShowConfirmation(
            "Confirmez-vous la suppression de cette entrée ?",
            "Supprimer l'entrée",
            async resultat =>
            {
                if (resultat.Result == ButtonResult.OK)
                {
                    await SupprimerAsync(entree);
                }
            });
    }

    private async Task SupprimerAsync(IPKable<int>? entree)
    {
        try
        {
            await DeleteActionAsync(entree!);
        }
        catch (Exception ex)
        {
            // Database errors are turned into a title and message and shown as a warning instead
            // of escaping the async call chain.
            var (titre, message) = DbExceptionTranslator.Translate(ex);
            _dialogService.ShowWarning(message, titre);
        }
    }

    /// <summary>
    /// Déplace la ligne d’entrée vers une autre entrée ; un déplacement fructueux
    /// rafraîchit le journal et recharge la fiche de l’entrée d’origine.
    /// </summary>
    private async Task TransfererVersEntreeAsync(LigneEntreeSet ligne)
    {
        if (ligne is null) return;

        // The origin id is captured first, so the callback reloads the sheet of the entry the line
        // left, not the one it moved to.
        var entreeId = ligne.EntreeId;
        await TransfertLigneEntree.OuvrirAsync(_dialogService, ligne.Id, entreeId, _ =>
        {
            // The journal is refreshed before the sheet reloads; the returned task lets the
            // transfer dialog await the reload.
            RefreshCommand.Execute();
            return AfficherFicheAsync(entreeId);
        });
    }

    /// <summary>
    /// Persiste immédiatement le commentaire, la quantité et l’état de la
    /// réclamation d’une ligne d’entrée.
    /// </summary>
    private async Task SaveLigneReclamationAsync(LigneEntreeSet? le)
    {
        if (le is null) return;

        try
        {
            // Saves only the three reclamation fields of the line, independently of the entry's
            // own save.
            await ((EntreeFournisseurRepository)_repository).UpdateLigneReclamationAsync(
                le.Id, le.Reclamation, le.QteReclamation, le.IsReclamationRegle);
        }
        catch (Exception ex)
        {
            _errorHandler.Handle(ex, "Réclamation");
        }
    }

    /// <summary>
    /// Affiche la fiche de l’entrée sélectionnée dans l’aperçu embarqué
    /// plutôt que d’ouvrir l’éditeur dans un onglet séparé.
    /// </summary>
    private async Task ConsultEntityActionAsync(EntreeFournisseurSet? efje)
    {
        if (efje is null) return;
        await AfficherFicheAsync(efje.Id);
    }

    private async Task AfficherFicheAsync(int entreeId)
    {
        // A new repository on each call; a null sheet clears DisplayedEntity instead of keeping
        // the previous entry.
        var fiche = await new Fiche.FicheEntreeRepository().ChargerAsync(entreeId);
        // Each loaded sheet receives the shared line actions, so its lines can preview, print or
        // move.
        if (fiche is not null) { fiche.ActionsLigne = LotBarcodeActionsCommands; }
        DisplayedEntity = fiche;
    }

    public override void Dispose()
    {
        // Base disposal runs first; the journal holds nothing further to release.
        base.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Aperçu de l’étiquette code-barres de la ligne d’entrée.
    /// </summary>
    private void PreviewBarcodeAction(LigneEntreeSet? ligneEntreeSet)
    {
        if (ligneEntreeSet is null)
        {
            return;
        }
        _printPreviewService.Show(ligneEntreeSet, "Document");
    }

    /// <summary>
    /// Imprime l’étiquette code-barres de la ligne d’entrée sans ouvrir l’aperçu.
    /// </summary>
    private void PrintBarcodeAction(LigneEntreeSet? ligneEntreeSet)
    {
        if (ligneEntreeSet is null)
        {
            return;
        }
        _printPreviewService.SendToPrinter(ligneEntreeSet, "Pharmacie");
    }

    /// <summary>
    /// Aperçu ou impression de l’étiquette code-barres « vrac /U »
    /// (<c>V</c> + code-barres de ligne) au <see cref="LigneEntreeSet.PrixVrac"/>.
    /// La ligne doit cocher « Vrac » et porter un prix positif.
    /// </summary>
    private void PrintOuApercuVrac(LigneEntreeSet? ligneEntreeSet, bool apercu)
    {
        if (ligneEntreeSet is null)
        {
            return;
        }
        // A line not marked as bulk, or with a bulk price of zero or less, only shows a message;
        // nothing is printed.
        if (!ligneEntreeSet.IsVrac || ligneEntreeSet.PrixVrac <= 0)
        {
            MessageBox.Show("Cochez d'abord « Vrac » et saisissez le « Prix/U vrac » sur cette ligne d'entrée.",
                "Étiquette vrac", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // One-unit ticket: the V prefix gives a code distinct from the line's ordinary barcode. A
        // null commercial name leaves only the bulk suffix.
        var ticket = new VracBarcodeTicket
        {
            NomCommercial = (ligneEntreeSet.NomCommercial ?? string.Empty) + " (vrac · /U)",
            CodeBarre = "V" + ligneEntreeSet.CodeBarre,
            PrixVente = ligneEntreeSet.PrixVrac,
            Qte = 1,
            Expiration = ligneEntreeSet.Expiration
        };
        // The same ticket is either previewed or sent straight to the printer, depending on the
        // caller.
        if (apercu)
        {
            _printPreviewService.Show(ticket, "Étiquette vrac");
        }
        else
        {
            _printPreviewService.SendToPrinter(ticket, "Pharmacie");
        }
    }
}
