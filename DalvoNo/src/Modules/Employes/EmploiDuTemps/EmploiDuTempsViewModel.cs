/*
 * Manages employees' weekly work days on a tab, offering the seven DayOfWeek values and a list of
 * employees as choices. The employee list is loaded on demand when first read, and bindings are
 * told to read it again once its loader reports it has loaded. Consulting a record replaces the
 * displayed entity with a projected copy fetched by id. A static sidebar command opens the tab
 * through region navigation, and each arrival refreshes the data.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;
using DalvoNo.Models;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Employes.EmploiDuTemps
{
    [SecureResource("EmploiDuTemps")]
    public partial class EmploiDuTempsViewModel : EntityViewModel<JourTravailSet>, Prism.Regions.INavigationAware, IViewModelHeader, IDisposable
    {
        public string IconParentCommand => AppCommand.Icon1Path;
        public string Title => "Emploi du Temps";
        public ICommand PrimaryCommand { get; set; }
        public IEnumerable<ICommand> SecondaryCommands { get; set; }
        public IEnumerable<DayOfWeek> JoursDeLaSemaine { get; } = Enum.GetValues<DayOfWeek>();
        public IEnumerable<ForeignKeyEntity> Employes
        {
            get
            {
                // Each read asks the loader to ensure it has loaded and returns what it holds so
                // far.
                fkLoader.EnsureLoaded();
                return fkLoader.Collection;
            }
        }

        private async Task ConsultEntityAction(JourTravailSet record)
        {
            if (record == null)
            {
                return;
            }

            // The result is cast back to JourTravailSet, so the current projector must produce
            // that type or the cast throws.
            DisplayedEntity = (JourTravailSet)await _repository.GetProjectedByIdAsync(CurrentProjector, record.Id);
        }

        private static async Task AppCommandAction()
        {
            // Navigation runs on the UI dispatcher, and "EmploiDuTempsView" must be the name under
            // which the view is registered for TabRegion.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () => PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "EmploiDuTempsView"));
        }

        private async void ConsultEntity(JourTravailSet record)
        {
            await ConsultEntityAction(record);
        }

        private void OnForeignKeyLoaderPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Raising the change for Employes makes bindings read the collection again once
            // loading has finished.
            if (e.PropertyName == "IsLoaded")
            {
                RaisePropertyChanged(nameof(Employes));
            }
        }

        private int GetSelectedEmployeId()
        {
            // Zero stands for no current record or no employee chosen.
            return Entity?.EmployeSetId ?? 0;
        }

        #region INavigationAware Implementation

        /// <summary>
        /// Returning true lets Prism reuse this instance rather than create a new view.
        /// </summary>
        public bool IsNavigationTarget(Prism.Regions.NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(Prism.Regions.NavigationContext navigationContext) { }
        /// <summary>
        /// Every arrival on the tab reruns the refresh command, so changes saved elsewhere show up
        /// again.
        /// </summary>
        public void OnNavigatedTo(Prism.Regions.NavigationContext navigationContext) => RefreshCommand.Execute();

        public override void Dispose()
        {
            base.Dispose();
            GC.SuppressFinalize(this);
        }

        #endregion

        #region AppCommand

        /// <summary>
        /// Sidebar entry whose Resource value matches the SecureResource name on the class.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Emploi du Temps",
            Icon1Path = "pack://application:,,,/Ressources/Icons/EmploiDuTempsSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/EmploiDuTempsSidebar2.png",
            ToolTip = "Ouvre la gestion des horaires de travail hebdomadaires par employé",
            Resource = "EmploiDuTemps",
            Action = "View"
        };
        #endregion
    }
}
