/*
 * View model for the monthly payslip tab. Its static command moves the UI to this tab by
 * navigating the tab region, and each navigation runs RefreshCommand. The employee list is loaded
 * on first read of Employes, and bindings are notified once loading finishes. Every property
 * change on the current payslip passes through the base handler and then through the updater.
 */
using FluentValidation.Results;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.PhoneCapture;
using DalvoNo.Core.Security;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Employes.Updaters;
using DalvoNo.Modules.Principal;
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Employes.FichesPaie;

[SecureResource(nameof(FichesPaie))]
public partial class FichesPaieViewModel : EntityViewModel<FichePaieSet>, Prism.Regions.INavigationAware, IViewModelHeader, IDisposable
{
    public string IconParentCommand => AppCommand.Icon1Path;
    public string Title => "Fiches de Paie";

    /// <summary>
    /// One static instance serves the whole app, so it works without any view model instance
    /// existing.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
    {
        Caption = "Fiches de Paie",
        Icon1Path = "pack://application:,,,/Ressources/Icons/FichesPaieSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/FichesPaieSidebar2.png",
        ToolTip = "Ouvre les fiches de paie mensuelles (salaire brut, retenues, net)",
        Resource = nameof(FichesPaie),
        Action = "View"
    };

    private readonly FichePaieUpdater _updater;

    public ICommand? PrimaryCommand { get; set; }
    public IEnumerable<ICommand>? SecondaryCommands { get; set; }

    public IEnumerable<ForeignKeyEntity>? Employes
    {
        get
        {
            // The first read starts loading, so the collection can still be incomplete;
            // fkLoader_PropertyChanged raises Employes again once IsLoaded changes.
            fkLoader.EnsureLoaded();
            return fkLoader.Collection;
        }
    }

    public override async Task EntityPropertyChangedHandler(object? sender, PropertyChangedEventArgs e)
    {
        // The updater gets the changed property name, so it can recompute only the dependent
        // fields; with no current entity it is skipped.
        await base.EntityPropertyChangedHandler(sender, e);
        if (Entity is not null)
            _updater.Update(Entity, e.PropertyName);
    }

    /// <summary>
    /// Nothing awaits this wrapper, so the caller continues before DisplayedEntity is replaced.
    /// </summary>
    private async void ConsultEntity(FichePaieSet? record)
    {
        await ConsultEntityAction(record);
    }

    private async Task ConsultEntityAction(FichePaieSet? record)
    {
        // With no selected row, the displayed payslip stays as it was.
        if (record is null)
            return;
        // The row projection builds a detached FichePaieSet with the employee's full name joined as
        // "Nom Prenom", e.g. "Benali Karim", without loading the whole employee entity.
        DisplayedEntity = (FichePaieSet)await _repository.GetProjectedByIdAsync(CurrentProjector, record.Id);
    }

    private static async Task AppCommandAction()
    {
        // InvokeAsync runs the navigation on the UI thread whichever thread ran the command.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(FichesPaieView));
        });
    }

    private void fkLoader_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(fkLoader.IsLoaded))
            RaisePropertyChanged(nameof(Employes));
    }

    /// <summary>
    /// Returning true makes Prism reuse this instance for every navigation to the view.
    /// </summary>
    public bool IsNavigationTarget(Prism.Regions.NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(Prism.Regions.NavigationContext navigationContext) { }
    public void OnNavigatedTo(Prism.Regions.NavigationContext navigationContext) => RefreshCommand.Execute();
    /// <summary>
    /// Yields 0 when no payslip is loaded or it has no employee id.
    /// </summary>
    private int SelectedEmployeFkId() => Entity?.EmployeSetId ?? 0;
}
