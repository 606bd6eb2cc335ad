/*
 * Manages employees' leave records on a tab and keeps each employee's count of leave days taken in
 * step with them. When the current record changes, the model subscribes to it and copies the
 * chosen employee's balance into it, and reloads that balance whenever the employee id changes.
 * After a leave of type Conge is saved, the employee is fetched again and the leave's day count is
 * added to the stored balance. A static sidebar command opens the tab through region navigation,
 * and each arrival on the tab runs the refresh command.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;
using DalvoNo.Models;
using DalvoNo.Models.Enums;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Employes.Conges
{
    [SecureResource("Conges")]
    public partial class CongesViewModel : EntityViewModel<CongeSet>, Prism.Regions.INavigationAware, IViewModelHeader, IDisposable
    {
        /// <summary>
        /// Reads and updates employee rows apart from the leave repository, both to show a balance
        /// and to add days to it after a save.
        /// </summary>
        private readonly Repository<EmployeSet> _employeRepository;

        public string IconParentCommand => AppCommand.Icon1Path;
        public string Title => "Congés";
        public ICommand PrimaryCommand { get; set; }
        public IEnumerable<ICommand> SecondaryCommands { get; set; }
        public IEnumerable<TypeConge> TypesConge { get; } = Enum.GetValues<TypeConge>();
        /// <summary>
        /// Each read asks the loader to make sure it has loaded, then returns its collection, which
        /// may still be incomplete until the IsLoaded handler below fires.
        /// </summary>
        public IEnumerable<ForeignKeyEntity> Employes
        {
            get
            {
                fkLoader.EnsureLoaded();
                return fkLoader.Collection;
            }
        }

        private void OnCongePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CongeSet.EmployeSetId) && sender is CongeSet conge)
            {
                _ = LoadEmployeCongesPrisAsync(conge);
            }
        }

        private async Task LoadEmployeCongesPrisAsync(CongeSet conge)
        {
            // An id of zero means no employee is chosen, so the shown balance is reset to 0
            // without a query.
            if (conge.EmployeSetId == 0)
            {
                conge.EmployeCongesPris = 0;
                return;
            }

            // Lookup failures are swallowed, so the record keeps whatever balance it already held.
            try
            {
                var employe = await _employeRepository.GetByIdAsync(conge.EmployeSetId);
                // The user may pick another record during the await; comparing with Entity keeps a
                // late reply from writing into a record that is no longer current.
                if (employe != null && conge == Entity)
                {
                    conge.EmployeCongesPris = employe.CongesPris;
                }
            }
            catch { }
        }

        private async Task ConsultEntityAction(CongeSet record)
        {
            if (record == null)
            {
                return;
            }

            // Shows a fresh projected copy loaded by Id through the current projector, not the row
            // that was passed in.
            DisplayedEntity = (CongeSet)await _repository.GetProjectedByIdAsync(CurrentProjector, record.Id);
        }

        private static async Task AppCommandAction()
        {
            // Navigation runs on the UI dispatcher, and "CongesView" must be the name under which
            // the view is registered for TabRegion.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () => PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "CongesView"));
        }

        private async void ConsultEntity(CongeSet record)
        {
            await ConsultEntityAction(record);
        }

        private async void OnCongeSaved(object sender, System.EventArgs e)
        {
            // Only leaves of type Conge count against the balance; other types and senders that
            // are not a CongeSet are ignored.
            if (sender is not CongeSet conge || conge.Type != DalvoNo.Models.Enums.TypeConge.Conge)
            {
                return;
            }

            try
            {
                var employe = await _employeRepository.GetByIdAsync(conge.EmployeSetId);
                // An employee id with no matching row ends here without touching any balance.
                if (employe == null)
                {
                    return;
                }

                // Days are added, not replaced: a balance of 5 with a 3-day leave becomes 8.
                employe.CongesPris += conge.NombreDeJours;
                // A failure here leaves the leave saved and the balance unchanged; the user is told.
                await _employeRepository.UpdateAsync(employe);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Le congé est enregistré, mais le solde de l'employé n'a pas été mis à jour : {ex.Message}",
                    "Congés", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnForeignKeyLoaderPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Once loading completes, bindings are told to read Employes again so the list fills
            // in.
            if (e.PropertyName == "IsLoaded")
            {
                RaisePropertyChanged(nameof(Employes));
            }
        }

        private int GetSelectedEmployeId()
        {
            return Entity?.EmployeSetId ?? 0;
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Entity")
            {
                return;
            }

            var conge = Entity;
            if (conge == null)
            {
                return;
            }

            // Each new current record gets its own subscription so later employee changes reload
            // its balance, and the balance for the present choice is loaded right away.
            conge.PropertyChanged += OnCongePropertyChanged;
            _ = LoadEmployeCongesPrisAsync(conge);
        }

        #region INavigationAware Implementation

        /// <summary>
        /// Returning true lets Prism reuse this instance instead of creating another view.
        /// </summary>
        public bool IsNavigationTarget(Prism.Regions.NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(Prism.Regions.NavigationContext navigationContext) { }
        /// <summary>
        /// Every arrival on the tab reruns the refresh command.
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
        /// Static sidebar entry; its Resource value matches the class's SecureResource name, and
        /// its first icon also serves as IconParentCommand.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Congés",
            Icon1Path = "pack://application:,,,/Ressources/Icons/CongesSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/CongesSidebar2.png",
            ToolTip = "Ouvre la gestion des congés et déduit les jours pris du solde employé",
            Resource = "Conges",
            Action = "View"
        };
        #endregion
    }
}
