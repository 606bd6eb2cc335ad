/*
 * Hosts the suppliers tab as three FournisseursListViewModel lists filtered to active, former and
 * all suppliers, held in ViewModels in that order. The tab has no header commands and opens
 * through a static sidebar AppCommand. It refreshes every list on each navigation and disposes the
 * lists that implement IDisposable.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Security;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.UI.Grid;
using System.Windows;
using System.Windows.Input;
using DalvoNo.Models;
using DalvoNo.Modules.Principal;
using System.Collections.ObjectModel;

namespace DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs.DalvoNo.Modules.Fournisseurs.Prestataires;

[SecureResource("Fournisseurs")]
public class FournisseursViewModel : BindableBase, IViewModelHeader, INavigationAware, IDisposable
{
	/// <summary>
	/// Reads the sidebar icon of the static AppCommand.
	/// </summary>
	public string IconParentCommand => AppCommand.Icon1Path;

	public string Title => "Fournisseurs";

	/// <summary>
	/// Null header commands leave the tab without primary or secondary actions.
	/// </summary>
	public ICommand? PrimaryCommand => null;

	public IEnumerable<ICommand>? SecondaryCommands => null;

	/// <summary>
	/// Les trois listes (Actifs, Anciens, Tous).
	/// </summary>
	public ObservableCollection<object> ViewModels { get; } = [];

	/// <summary>
	/// Three separately injected instances, each given its own filter before it is added.
	/// </summary>
	public FournisseursViewModel(
		FournisseursListViewModel actifs,
		FournisseursListViewModel anciens,
		FournisseursListViewModel tous)
	{
		actifs.ConfigureFilter(FournisseurStatut.Actifs);
		anciens.ConfigureFilter(FournisseurStatut.Anciens);
		tous.ConfigureFilter(FournisseurStatut.Tous);
		ViewModels.Add(actifs);
		ViewModels.Add(anciens);
		ViewModels.Add(tous);
	}

	/// <summary>
	/// Static sidebar command. Its action navigates on the UI dispatcher to FournisseursView in
	/// TabRegion.
	/// </summary>
	public static AppCommand AppCommand { get; set; }
	= new AppCommand(async () => await AppCommandAction())
	{
		Caption = "Fournisseurs",
		Icon1Path = "pack://application:,,,/Ressources/Icons/FournisseursSidebar1.png",
		Icon2Path = "pack://application:,,,/Ressources/Icons/FournisseursSidebar2.png",
		ToolTip = "Ouvre la liste des fournisseurs (actifs, anciens, tous)"
	};

	private static async Task AppCommandAction()
	{
		await Application.Current.Dispatcher.InvokeAsync(() =>
		{
			PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "FournisseursView");
		});
	}

	/// <summary>
	/// Always true, so Prism reuses this instance instead of creating another.
	/// </summary>
	public bool IsNavigationTarget(NavigationContext navigationContext) => true;

	public void OnNavigatedFrom(NavigationContext navigationContext) { }

	public void OnNavigatedTo(NavigationContext navigationContext)
	{
		foreach (var vm in ViewModels.OfType<FournisseursListViewModel>())
			vm.RefreshCommand.Execute();
	}

	public void Dispose()
	{
		// Only entries that implement IDisposable are disposed.
		foreach (IDisposable vm in ViewModels.OfType<IDisposable>())
			vm.Dispose();
		GC.SuppressFinalize(this);
	}
}
