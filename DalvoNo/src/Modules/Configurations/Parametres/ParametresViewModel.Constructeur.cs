/*
 * Builds the general settings screen. It keeps the services for parameters, CHIFA, officine and
 * employee data, events, pharmacist notifications, dialogs, the critical-action gate, products and
 * lookups. From the local installation configuration it decides whether restore is offered. It
 * wires save and refresh as toolbar commands. Plain delegate commands cover manual-quantity
 * products, backup and restore, quick actions, CHIFA and Telegram tests, server discovery, printer
 * checks and mobile access. Printers load synchronously, then the first refresh is started without
 * awaiting it.
 */
using System.Windows.Input;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Services;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Setup;

namespace DalvoNo.Modules.Configurations.Parametres
{
    public partial class ParametresViewModel
    {
        public ParametresViewModel(IParametresService parametresService, IChifaParametresService chifaService,
            Repository<OfficineSet> officineRepository, Repository<EmployeSet> employeRepository,
            IEventAggregator eventAggregator, PharmacistNotifier pharmacistNotifier, IDialogService dialogService,
            ICriticalActionGate criticalActionGate, Modules.Produits.ProduitsRepository produitsRepository,
            IForeignKeyCacheService lookups)
        {
            _parametresService = parametresService;
            _chifaService = chifaService;
            _officineRepository = officineRepository;
            _employeRepository = employeRepository;
            _eventAggregator = eventAggregator;
            _pharmacistNotifier = pharmacistNotifier;
            _dialogService = dialogService;
            _criticalActionGate = criticalActionGate;
            _produitsRepository = produitsRepository;
            _lookups = lookups;
            // La restauration remplace la base locale : seulement sur le poste serveur.
            IsRestoreDisponible = new SetupManager().LoadConfig().Mode != InstallationMode.Client;

            // Save and refresh run their async actions inside lambdas, so the toolbar commands
            // return before the work finishes.
            PrimaryCommand = new AppCommand(async () => await SaveAction()) { Caption = "Enregistrer" };
            var actualiser = new AppCommand(async () => await RefreshAction()) { Caption = "Actualiser" };
            SecondaryCommands = new List<ICommand> { actualiser };
            AjouterProduitQteManuelleCommand = new DelegateCommand(AjouterProduitQteManuelle);
            // Removal receives the `ProduitDesigneVm` row as its parameter, while adding takes
            // none.
            RetirerProduitQteManuelleCommand = new DelegateCommand<ProduitDesigneVm>(RetirerProduitQteManuelle);
            ChoisirDossierSauvegardeCommand = new DelegateCommand(ChoisirDossierSauvegarde);
            SauvegarderMaintenantCommand = new DelegateCommand(async () => await SauvegarderMaintenant());
            ActualiserSauvegardesCommand = new DelegateCommand(RefreshRestorableBackups);
            // Both restore commands are plain `DelegateCommand`s with no Resource/Action, unlike
            // the toolbar `AppCommand`s.
            RestaurerCommand = new DelegateCommand(async () => await Restaurer());
            RestaurerHorsSiteCommand = new DelegateCommand(async () => await RestaurerHorsSite());
            AddQuickActionCommand = new DelegateCommand(AddQuickAction);
            RemoveQuickActionCommand = new DelegateCommand(RemoveQuickAction);
            MoveQuickActionUpCommand = new DelegateCommand(MoveQuickActionUp);
            MoveQuickActionDownCommand = new DelegateCommand(MoveQuickActionDown);
            TesterChifaCommand = new DelegateCommand(async () => await TesterChifa());
            RechercherServeursCommand = new DelegateCommand(async () => await RechercherServeurs());
            VerifierImprimantesCommand = new DelegateCommand(VerifierImprimantes);
            TesterTelegramCommand = new DelegateCommand(async () => await TesterTelegram());
            ActiverAccesMobileCommand = new DelegateCommand(async () => await ActiverAccesMobile());

            // Printers are listed synchronously, before the refresh starts.
            LoadImprimantes();
            // The refresh is discarded rather than awaited, so the screen can appear before the
            // settings are read.
            _ = RefreshAction();
        }
    }
}
