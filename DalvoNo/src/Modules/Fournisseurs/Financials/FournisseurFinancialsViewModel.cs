/*
 * Shows the supplier balances and payments view models together in one tab. The static AppCommand
 * navigates the shell's "TabRegion" to FournisseurFinancialsView on the WPF dispatcher. Prism then
 * calls OnNavigatedTo, which refreshes both child view models. The two children are injected
 * through the constructor and exposed in a fixed order through ViewModels for binding.
 */
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace DalvoNo.Modules.Fournisseurs.Financials;

[SecureResource("FournisseurFinancials")]
public class FournisseurFinancialsViewModel : BindableBase, IViewModelHeader, INavigationAware
{
    #region Fields

    private readonly SoldesFournisseursViewModel _soldesVM;
    private readonly PaiementsFournisseursViewModel _paiementsVM;

    #endregion Fields

    #region Properties

    public EntityViewModelState EntityViewModelState => EntityViewModelState.None;
    /// <summary>
    /// Static, so the sidebar can show and run it without an instance; when run, it reads
    /// PrincipalViewModel.RegionManager.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption = "Finances Fournisseurs",
        Icon1Path = "pack://application:,,,/Ressources/Icons/FinancesFournisseursSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/FinancesFournisseursSidebar2.png",
        ToolTip = "Ouvre les soldes et paiements fournisseurs",
    };
    public string IconParentCommand => AppCommand.Icon1Path;
    public string Title => "Finances Fournisseurs";
    public ObservableCollection<object> ViewModels { get; } = [];
    public ICommand? PrimaryCommand { get; }
    public IEnumerable<ICommand>? SecondaryCommands { get; }

    #endregion Properties

    public FournisseurFinancialsViewModel(
        SoldesFournisseursViewModel soldesVM,
        PaiementsFournisseursViewModel paiementsVM)
    {
        _soldesVM = soldesVM;
        _paiementsVM = paiementsVM;
        // The order of insertion sets the order in ViewModels: balances first, then payments.
        ViewModels.Add(soldesVM);
        ViewModels.Add(paiementsVM);
    }

    /// <summary>
    /// Balances and payments are refreshed on every navigation here.
    /// </summary>
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        _soldesVM.RefreshCommand.Execute();
        _paiementsVM.RefreshCommand.Execute();
    }

    /// <summary>
    /// Returning true makes Prism reuse the existing instance on each navigation, so the refresh in
    /// OnNavigatedTo runs again instead of a new tab being built.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    #region AppCommand

    /// <summary>
    /// InvokeAsync puts RequestNavigate on the UI thread, whatever thread runs the command.
    /// </summary>
    private static async Task AppCommandAction() => await System.Windows.Application.Current.Dispatcher.InvokeAsync(()
        => PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(FournisseurFinancialsView)));

    #endregion AppCommand
}
