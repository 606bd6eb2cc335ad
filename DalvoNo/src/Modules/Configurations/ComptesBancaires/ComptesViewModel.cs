/*
 * Screen model for the bank account list, built on the generic EntityViewModel over CompteSet. A
 * static AppCommand opens the screen by asking the region manager, on the UI dispatcher, to
 * navigate TabRegion to ComptesView. Each arrival on the screen runs RefreshCommand, so the list
 * is reloaded every time. The constructor reuses the base New and Refresh commands as the header's
 * primary and secondary buttons.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.Configurations.ComptesBancaires
{
    [SecureResource("Comptes")]
    public class ComptesViewModel : EntityViewModel<CompteSet>, IViewModelHeader, Prism.Regions.INavigationAware
    {
        /// <summary>
        /// Static, so it can be shown and run before any instance of this view model exists.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(AppCommandAction)
        {
            Caption = "Comptes bancaires",
            Icon1Path = "pack://application:,,,/Ressources/Icons/ComptesBancairesSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/ComptesBancairesSidebar2.png",
            ToolTip = "Ouvre la gestion des comptes bancaires de l'officine"
        };

        public ComptesViewModel(Repository<CompteSet> repository)
            : base(repository, idSelector: c => c.Id)
        {
            NouveauCommand.Caption = "Nouveau compte";
            NouveauCommand.Icon1Path = "pack://application:,,,/Ressources/Icons/IconPlus.png";

            // Both header command properties are set only here; their private setters keep them
            // fixed afterwards.
            PrimaryCommand = NouveauCommand;
            SecondaryCommands = [RefreshCommand];

            // Petite liste (quelques comptes) : pas de pagination.
            PageSize = 0;
        }

        public string IconParentCommand => "pack://application:,,,/Ressources/Icons/ParametresSidebar1.png";
        public string Title => "Comptes";

        public ICommand PrimaryCommand { get; private set; }
        public IEnumerable<ICommand> SecondaryCommands { get; private set; }

        private static void AppCommandAction()
        {
            // The dispatcher operation is discarded, so the action returns at once and navigation
            // runs later on the UI thread.
            _ = Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "ComptesView");
            });
        }

        // La liste se charge à chaque ouverture de l'écran.
        public bool IsNavigationTarget(Prism.Regions.NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(Prism.Regions.NavigationContext navigationContext) { }
        /// <summary>
        /// Because IsNavigationTarget returns true, Prism reuses the existing instance, so this
        /// reload is what keeps the list current.
        /// </summary>
        public void OnNavigatedTo(Prism.Regions.NavigationContext navigationContext) => RefreshCommand.Execute();
    }
}
