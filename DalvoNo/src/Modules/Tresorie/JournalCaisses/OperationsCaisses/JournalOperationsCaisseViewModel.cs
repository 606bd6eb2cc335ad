/*
 * Wraps the shared cash-operation list as a tab-region screen that shows operations across all
 * sessions. A static AppCommand navigates to this view. Prism then calls OnNavigatedTo, which
 * reloads the list and starts refreshing the totals. The header offers the list's refresh command
 * as its only secondary command.
 */
using Prism.Mvvm;
using System;
using System.Windows;
using System.Windows.Input;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;

[SecureResource("JournalOperationsCaisse")]
public class JournalOperationsCaisseViewModel : BindableBase, IViewModelHeader, Prism.Regions.INavigationAware
{
	private IEnumerable<ICommand> _secondaryCommands;
	private static async Task AppCommandAction()
	{
		// Navigation goes through the dispatcher so the region change runs on the UI thread.
		await Application.Current.Dispatcher.InvokeAsync(delegate
		{
			PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "JournalOperationsCaisseView");
		});
	}

	public static AppCommand AppCommand { get; set; } = new AppCommand(async () =>
	{
		await AppCommandAction();
	})
	{
		Caption = "Opérations de caisse",
		ToolTip = "Journal de toutes les opérations de caisse, toutes sessions confondues",
		Icon1Path = "pack://application:,,,/Ressources/Icons/TresorieSidebar1.png",
		Icon2Path = "pack://application:,,,/Ressources/Icons/TresorieSidebar2.png"
	};

	public OperationsCaisseViewModel OperationsCaisseViewModel { get; }

	public string Title => "Opérations de caisse";

	public string IconParentCommand => "pack://application:,,,/Ressources/Icons/TresorieSidebar1.png";

	public ICommand? PrimaryCommand => null;

	/// <summary>
	/// Built on first read and then cached, so the header always gets the same array and command.
	/// </summary>
	public IEnumerable<ICommand>? SecondaryCommands => _secondaryCommands ??= new ICommand[1] { OperationsCaisseViewModel.RefreshCommand };

	public JournalOperationsCaisseViewModel(OperationsCaisseViewModel operationsCaisseViewModel)
	{
		OperationsCaisseViewModel = operationsCaisseViewModel;
		// Clears the embedded list's section title, because this screen supplies its own Title.
		OperationsCaisseViewModel.TitreSection = null;
	}

	// La liste et ses totaux se chargent à chaque ouverture de l'écran.
	public bool IsNavigationTarget(Prism.Regions.NavigationContext navigationContext) => true;
	public void OnNavigatedFrom(Prism.Regions.NavigationContext navigationContext) { }
	public void OnNavigatedTo(Prism.Regions.NavigationContext navigationContext)
	{
		OperationsCaisseViewModel.RefreshCommand.Execute();
		// The totals load in the background. The returned task is discarded, so any exception it
		// raises is not observed here.
		_ = OperationsCaisseViewModel.RafraichirTotauxAsync();
	}
}
