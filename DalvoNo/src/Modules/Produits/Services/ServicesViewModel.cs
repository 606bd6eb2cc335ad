/*
 * Drives the services catalogue tab. A static AppCommand navigates the shell's TabRegion to
 * ServicesView. The view model lists ServicePharmacieSet entities through the base repository and
 * search view model, projecting each row into a ServicePharmacieDto. Picking a row reloads the
 * full entity by Id into DisplayedEntity. The constructor runs RefreshCommand once to fill the
 * list.
 */
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;
using Prism.Regions;
using DalvoNo.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Produits.Services;

[SecureResource("Services")]
public class ServicesViewModel : EntityViewModel<ServicePharmacieSet>, INavigationAware, IViewModelHeader
{
    #region Commande et action de commande d’application
    /// <summary>
    /// Shared sidebar entry for every instance; its action only requests navigation and does not
    /// touch view model state.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new((async () => await AppCommandAction()))
    {
        Caption = "Services",
        Icon1Path = "pack://application:,,,/Ressources/Icons/ServiceSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/ServiceSidebar2.png",
        ToolTip = "Ouvre le catalogue des services proposés par l'officine",
    };

    /// <summary>
    /// Runs the navigation request on the UI thread through the application dispatcher.
    /// </summary>
    private static async Task AppCommandAction() =>
        await Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(ServicesView))
        );
    #endregion

    public ServicesViewModel(DalvoNo.Core.DataAccess.Repository<ServicePharmacieSet> repository,
        DalvoNo.Core.Searching.SearchViewModel<ServicePharmacieSet> searchViewModel)
        : base(repository, s => s.Id, searchViewModel: searchViewModel)
    {
        // Query results are mapped to light DTOs for the list. A new displayed field must be added
        // both here and in ServicePharmacieDto.
        CurrentProjector = s => new ServicePharmacieDto { Id = s.Id, Nom = s.Nom, Description = s.Description, Prix = s.Prix };
        // DelegateCommand expects a synchronous action, so it is bound to the async void wrapper
        // rather than to ConsultEntityAction.
        DisplayEntity = new Prism.Commands.DelegateCommand<ServicePharmacieDto>(ConsultEntity);
        RefreshCommand.Execute();
    }

    #region Implémentation IViewModelHeader
    public string? IconParentCommand => AppCommand.Icon1Path;
    public string Title => "Catalogue des services";
    public ICommand? PrimaryCommand { get; set; }
    public IEnumerable<ICommand>? SecondaryCommands { get; set; }
    #endregion

    #region Implémentation  INavigationAware
    /// <summary>
    /// Returning true lets Prism reuse the existing tab instance on every navigation instead of
    /// creating another one.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    public void OnNavigatedTo(NavigationContext navigationContext) { }
    #endregion

    #region Actions
    private async Task ConsultEntityAction(ServicePharmacieDto? dto)
    {
        if (dto is null) return;
        // The DTO holds only projected fields, so the full entity is fetched again by its Id.
        DisplayedEntity = await _repository.GetFirstOrDefaultAsync(s => s.Id == dto.Id);
    }

    private async void ConsultEntity(ServicePharmacieDto? dto) => await ConsultEntityAction(dto);
    #endregion
}
