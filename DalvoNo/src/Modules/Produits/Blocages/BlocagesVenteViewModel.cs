/*
 * Tab that lists sale blocks and lets the administrator lift one. ChargerAsync reads the lines
 * from the repository, refills Blocages on the UI dispatcher and sets the Resume summary. The list
 * loads on the first navigation, then again on Actualiser or after a lift attempt. A lift goes
 * through the row's extra-actions command. LeverAsync checks the administrator session, asks for
 * confirmation, deletes the block by id and reloads. Errors are translated into a title and
 * message and shown as dialogs.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Core.Exceptions;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Stock.Cloture;
using System.Windows;

namespace DalvoNo.Modules.Produits.Blocages
{
    /// <summary>
    /// Consultation des blocages de vente et levée d'un blocage par l'administrateur.
    ///
    /// Les blocages se posent depuis l'onglet Lots (menu « … » d'une ligne). Cet écran les liste,
    /// dit pour chacun ce qui reste disponible dans le stock, et permet de lever un blocage,
    /// qu'il soit posé sur le lot ou sur le produit.
    /// </summary>
    [SecureResource(Ressource)]
    public class BlocagesVenteViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Kept as a const because an attribute argument must be a compile-time constant.
        /// </summary>
        public const string Ressource = "BlocagesVente";

        private readonly BlocagesVenteRepository _repository;
        private readonly IDialogService _dialogService;

        private string _resume;
        /// <summary>
        /// Set only after a successful load, so OnNavigatedTo loads once. If ListerAsync throws,
        /// the flag stays false, the list keeps its previous contents and the next navigation
        /// retries.
        /// </summary>
        private bool _charge;

        public BlocagesVenteViewModel(System.Func<DbContext> dbFactory, IDialogService dialogService)
        {
            _repository = new BlocagesVenteRepository(dbFactory);
            _dialogService = dialogService;

            ActualiserCommand = new AppCommand(async () => await ChargerAsync())
            {
                Caption = "Actualiser",
                ToolTip = "Relit les blocages et le stock de chaque cible"
            };

            // Row commands receive the row as IPKable. The as cast yields null for any other type,
            // and LeverAsync ignores null.
            MoreActionsCommands = new AsyncObservableCollection<ICommand>(
                new AppCommand<IPKable>(async e => await LeverAsync(e as BlocageVenteLigneVue))
                {
                    Caption = "Lever le blocage",
                    Icon1Path = "pack://application:,,,/Ressources/Icons/TrueStatus.png",
                    ToolTip = "Administrateur : supprime ce blocage, la vente redevient libre"
                });
        }

        public string Title => "Blocages de vente";

        /// <summary>
        /// This is the same instance for the view model's whole life. ChargerAsync clears and
        /// refills it rather than replacing it, since the property raises no change notification.
        /// </summary>
        public ObservableCollection<BlocageVenteLigneVue> Blocages { get; } = new();

        public System.Collections.Generic.IEnumerable<ICommand> MoreActionsCommands { get; }

        public AppCommand ActualiserCommand { get; }

        public string Resume
        {
            get => _resume;
            private set => SetProperty(ref _resume, value);
        }

        // ─── Chargement ──────────────────────────────────────────────────────────

        private async Task ChargerAsync()
        {
            try
            {
                var lignes = await _repository.ListerAsync();

                // The refill runs on the UI dispatcher because the bound ObservableCollection must
                // change on its owning thread. When Application.Current is null, the refill is
                // skipped but Resume is still updated.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    Blocages.Clear();
                    foreach (var l in lignes)
                        Blocages.Add(new BlocageVenteLigneVue(l));
                });

                // Counts the lines flagged Bloque. For example, 3 lines with 1 flagged give "3
                // blocage(s), dont 1 …".
                int totaux = lignes.Count(l => l.Bloque);
                Resume = lignes.Count == 0
                    ? "Aucun blocage : toutes les ventes sont libres. Pour en poser un : Stock ▸ Lots, menu « … » du lot, « Bloquer la vente… »."
                    : $"{lignes.Count} blocage(s), dont {totaux} qui arrête(nt) déjà toute sortie.";

                _charge = true;
            }
            catch (System.Exception ex)
            {
                var (titre, message) = DbExceptionTranslator.Translate(ex);
                _dialogService.ShowError(message, titre);
            }
        }

        private async Task LeverAsync(BlocageVenteLigneVue? ligne)
        {
            if (ligne is null) return;

            // The administrator check comes before the confirmation, so a refused user never sees
            // the confirmation dialog.
            if (!ActionsClotureEntree.AdministrateurConnecte())
            {
                _dialogService.ShowWarning(
                    "Seul l'administrateur (session du titulaire) peut lever un blocage de vente.");
                return;
            }

            // For a lot-level row, " (lot " plus the barcode and ")" is added after the product
            // name.
            _dialogService.ShowConfirmation(
                $"Lever le blocage de « {ligne.Produit} »{(ligne.SurLot ? " (lot " + ligne.CodeBarre + ")" : "")} ? La vente redevient libre.",
                "Lever le blocage",
                async r =>
                {
                    // Any result other than OK leaves the block in place and skips the reload.
                    if (r.Result != ButtonResult.OK) return;
                    try
                    {
                        await _repository.LeverAsync(ligne.Id);
                    }
                    catch (System.Exception ex)
                    {
                        var (titre, message) = DbExceptionTranslator.Translate(ex);
                        _dialogService.ShowError(message, titre);
                    }
                    // The reload runs even when LeverAsync failed, so the list matches the
                    // database either way.
                    await ChargerAsync();
                });
        }

        /// <summary>
        /// This is async void because INavigationAware's method returns void. ChargerAsync catches
        /// its own exceptions.
        /// </summary>
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (!_charge) await ChargerAsync();
        }

        /// <summary>
        /// Returning true makes Prism reuse this instance for later navigations, which is what lets
        /// _charge skip reloading.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public void OnNavigatedFrom(NavigationContext navigationContext) { }

        private static async Task AppCommandAction()
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Navigates TabRegion by view name through PrincipalViewModel's static region
                // manager, on the UI dispatcher whatever thread starts it.
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(BlocagesVenteView));
            });
        }

        /// <summary>
        /// Static, so it can open this tab without an instance of this view model.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Blocages de vente",
            Icon1Path = "pack://application:,,,/Ressources/Icons/LotsSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/LotsSidebar2.png",
            ToolTip = "Produits et lots dont l'administrateur a bloqué la vente, totalement ou sous un seuil de stock"
        };
    }
}
