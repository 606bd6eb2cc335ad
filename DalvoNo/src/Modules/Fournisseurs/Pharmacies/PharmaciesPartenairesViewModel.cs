/*
 * Drives the partner pharmacies tab. The EntityViewModel base lists and edits
 * PharmaciePartenaireSet rows, and this class adds a duplicate-merge flow and an online
 * partnerships panel. A merge runs the dialog, then a confirmation, then the critical-action gate,
 * then the repository merge, and ends by refreshing the list, clearing the detail pane and
 * reloading the panel. The panel is filled from EchangeEnLigneRepository only when FormuleOfficine
 * includes online exchanges, and its two commands create or link a local pharmacy before reloading
 * it. A static AppCommand opens the tab, and each navigation to the tab refreshes the list.
 */
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Security;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Models;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Fournisseurs.Prestataires.Pharmacies;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using DalvoNo.Modules.Stock.Echanges.EnLigne;

namespace DalvoNo.Modules.Fournisseurs.Pharmacies;

[SecureResource("PharmaciesPartenaires")]
public class PharmaciesPartenairesViewModel : EntityViewModel<PharmaciePartenaireSet>, INavigationAware, IViewModelHeader
{
	private readonly EchangeEnLigneRepository _enLigneRepository;
	private readonly IDialogService _dialogService;
	private readonly PharmaciesPartenairesRepository _pharmaciesRepository;
	private readonly ICriticalActionGate _gate;
	public string IconParentCommand => AppCommand.Icon1Path;

	public string Title => "Pharmacies Partenaires";

	public ICommand? PrimaryCommand { set; get; }

	public IEnumerable<ICommand>? SecondaryCommands { set; get; }

	/// <summary>
	/// The base class receives the repository and p =&gt; p.Id as the key selector for entities.
	/// </summary>
	public PharmaciesPartenairesViewModel(PharmaciesPartenairesRepository pharmaciesRepository,
		EchangeEnLigneRepository enLigneRepository, IDialogService dialogService, ICriticalActionGate gate)
		: base(pharmaciesRepository, p => p.Id)
	{
		_pharmaciesRepository = pharmaciesRepository;
		_enLigneRepository = enLigneRepository;
		_dialogService = dialogService;
		_gate = gate;
		CreerEtLierCommand = new DelegateCommand<PartenariatPortailInfo>(async i => await CreerEtLierAsync(i));
		LierSelectionCommand = new DelegateCommand<PartenariatPortailInfo>(async i => await LierSelectionAsync(i));
		DisplayEntity = new DelegateCommand<object>(async o => { if (o is PharmaciePartenaireSet p) await ConsultEntityAction(p); });
		PrimaryCommand = NouveauCommand;
		// Resource and Action here are the same pair the gate checks in ExecuterFusionAsync before
		// merging.
		SecondaryCommands = [new AppCommand(async () => await FusionnerPharmaciesAction())
			{ Caption = "Fusionner des doublons…", Resource = "PharmaciesPartenaires", Action = "Fusionner" }];
		// Started without awaiting. PartenariatsEnLigne already exists here because property
		// initializers run before the constructor body, and load failures are caught inside the
		// method.
		_ = ChargerPartenariatsEnLigneAsync();
	}

	/// <summary>Partenariats du portail pour le mode « en ligne ».</summary>
	public ObservableCollection<PartenariatPortailInfo> PartenariatsEnLigne { get; }
		= new();

	/// <summary>
	/// Evaluated once per instance, so a later change to the formula flag does not change the
	/// panel's visibility.
	/// </summary>
	public Visibility PartenairesEnLigneVisibility { get; } =
		FormuleOfficine.EchangesEnLigneInclus ? Visibility.Visible : Visibility.Collapsed;

	public DelegateCommand<PartenariatPortailInfo> CreerEtLierCommand { get; }
	public DelegateCommand<PartenariatPortailInfo> LierSelectionCommand { get; }

	/// <summary>
	/// Opens the merge dialog, preselecting the selected pharmacy as principal when it is already
	/// saved (Id other than 0).
	/// </summary>
	private async Task FusionnerPharmaciesAction()
	{
		var parameters = new DialogParameters();
		// Only a saved pharmacy is preselected. With nothing selected or an Id of 0, the dialog
		// opens without a principal.
		if (SelectedProjectedEntity is PharmaciePartenaireSet { Id: not 0 } pre)
			parameters.Add("principalId", pre.Id);
		// The callback reads principalId, principalName and copyIds back from the dialog result,
		// and "MessageBoxView" is the host window name.
		_dialogService.ShowDialog("FusionnerPharmaciesView", parameters, result =>
		{
			if (result.Result != ButtonResult.OK) return;
			int principalId = result.Parameters.GetValue<int>("principalId");
			string principalName = result.Parameters.GetValue<string>("principalName");
			var copyIds = result.Parameters.GetValue<List<int>>("copyIds");
			// With no copies chosen there is nothing to merge, so no confirmation is shown.
			if (copyIds == null || copyIds.Count == 0) return;

			_dialogService.ShowConfirmation(
				$"Fusionner {copyIds.Count} pharmacie(s) dans « {principalName} » ?\n\n" +
				"Les doublons seront définitivement supprimés après rattachement de tous leurs échanges — reçus et envoyés, anciens compris — à la pharmacie principale, qui absorbe aussi leur solde d'ouverture.\n\n" +
				"Cette action est irréversible.",
				"Confirmer la fusion",
				async confirm =>
				{
					if (confirm.Result != ButtonResult.OK) return;
					await ExecuterFusionAsync(principalId, principalName, copyIds);
				});
		}, "MessageBoxView");
	}

	/// <summary>
	/// Merges only after the gate passes. The gate call sits outside the try, so only failures from
	/// the merge onward reach the error dialog.
	/// </summary>
	private async Task ExecuterFusionAsync(int principalId, string principalName, List<int> copyIds)
	{
		// Action critique : confirmation avant de fusionner.
		if (!await _gate.RequireAsync("PharmaciesPartenaires", "Fusionner"))
			return;

		try
		{
			var result = await _pharmaciesRepository.MergePharmaciesPartenairesAsync(principalId, copyIds);

			RefreshCommand.Execute();
			// Cleared because the detail pane could still hold one of the copies the merge
			// deletes.
			DisplayedEntity = null;
			// Reloaded without awaiting, since the merge can move the portal link to the
			// principal.
			_ = ChargerPartenariatsEnLigneAsync();
			string lienMsg = result.LienPortailRepris ? "\n• Lien portail repris par la principale" : string.Empty;
			_dialogService.ShowSuccess(
				$"Fusion terminée : {result.CopiesSupprimees} pharmacie(s) fusionnée(s) dans " +
				$"« {principalName} ».\n\n" +
				$"• Échanges reçus rattachés : {result.EchangesRecusRepointes}\n" +
				$"• Échanges envoyés rattachés : {result.EchangesEnvoyesRepointes}\n" +
				$"• Solde d'ouverture absorbé : {result.SoldeInitialAbsorbe:N2}" + lienMsg,
				"Fusion réussie");
		}
		catch (Exception ex)
		{
			_dialogService.ShowError(
				"La fusion a échoué : " + ex.Message +
				"\n\nAucune modification n'a été enregistrée (transaction annulée).",
				"Échec de la fusion");
		}
	}

	/// <summary>Indique si la formule inclut les échanges en ligne ; avertit l'utilisateur sinon.</summary>
	private bool EchangesEnLigneAutorises()
	{
		if (FormuleOfficine.EchangesEnLigneInclus) return true;
		_dialogService.ShowWarning(
			"Votre formule n'inclut pas les échanges en ligne entre officines.\n" +
			"Les échanges hors ligne et les pharmacies partenaires restent disponibles.",
			"Partenaires en ligne");
		return false;
	}

	/// <summary>
	/// Does nothing when the formula excludes online exchanges. On success it rebuilds the bound
	/// collection on the UI dispatcher in a single step, because the code after the await may not
	/// run on that thread.
	/// </summary>
	private async Task ChargerPartenariatsEnLigneAsync()
	{
		if (!FormuleOfficine.EchangesEnLigneInclus) return;
		try
		{
			var partenariats = await _enLigneRepository.GetPartenariatsPortailAsync();
			await Application.Current.Dispatcher.InvokeAsync(() =>
			{
				PartenariatsEnLigne.Clear();
				foreach (var info in partenariats)
					PartenariatsEnLigne.Add(info);
			});
		}
		catch
		{
			// Annuaire non joignable pour le moment : volet inchangé.
		}
	}

	/// <summary>
	/// Ignores null or already linked entries and warns when the formula forbids online exchanges;
	/// repository exceptions are not caught here. After creation, both the list and the panel are
	/// reloaded.
	/// </summary>
	private async Task CreerEtLierAsync(PartenariatPortailInfo? info)
	{
		if (info is null || info.EstLie) return;
		if (!EchangesEnLigneAutorises()) return;
		var creee = await _enLigneRepository.CreerEtLierPartenaireAsync(info.Partenariat);
		_pharmaciesRepository.Pharmacies = null;
		_dialogService.ShowSuccess(
			$"« {creee.Nom} » créée et liée — les échanges en ligne avec cette officine sont prêts.",
			"Partenaires en ligne");
		RefreshCommand.Execute();
		await ChargerPartenariatsEnLigneAsync();
	}

	/// <summary>
	/// Links the row selected in the local list to the portal partner's PartenairePharmacieId.
	/// Unlike CreerEtLierAsync, it reloads only the panel, not the local list.
	/// </summary>
	private async Task LierSelectionAsync(PartenariatPortailInfo? info)
	{
		if (info is null || info.EstLie) return;
		if (!EchangesEnLigneAutorises()) return;
		var selection = SelectedProjectedEntity as PharmaciePartenaireSet;
		if (selection is null)
		{
			_dialogService.ShowWarning(
				"Sélectionnez d'abord la pharmacie partenaire locale à lier dans la liste.",
				"Partenaires en ligne");
			return;
		}
		await _enLigneRepository.LierPartenaireAsync(selection.Id, info.Partenariat.PartenairePharmacieId);
		_dialogService.ShowSuccess(
			$"« {selection.Nom} » liée à l'officine « {info.Partenariat.PartenaireNom} ».",
			"Partenaires en ligne");
		await ChargerPartenariatsEnLigneAsync();
	}

	/// <summary>
	/// Fetches a fresh copy by Id from the repository instead of showing the clicked row as is.
	/// </summary>
	private async Task ConsultEntityAction(PharmaciePartenaireSet Entity)
	{
		if (Entity != null)
		{
			var entity = await _repository.GetFirstOrDefaultAsync(f => f.Id == Entity.Id);
			DisplayedEntity = entity;
		}
	}

	/// <summary>
	/// Static, so every instance and the sidebar share one command, and IconParentCommand reads its
	/// Icon1Path.
	/// </summary>
	public static AppCommand AppCommand { get; set; }
	= new AppCommand(async () => await AppCommandAction())
	{
		Caption = "Pharmacies Partenaires",
		Icon1Path = "pack://application:,,,/Ressources/Icons/PharmaciesPartenairesSidebar1.png",
		Icon2Path = "pack://application:,,,/Ressources/Icons/PharmaciesPartenairesSidebar2.png",
		ToolTip = "Ouvre la liste des pharmacies partenaires et leurs soldes d'échange"
	};

	private static async Task AppCommandAction()
	{
		// Navigation is marshalled to the UI dispatcher and targets PharmaciesPartenairesView in
		// TabRegion.
		await Application.Current.Dispatcher.InvokeAsync(() =>
		{
			PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "PharmaciesPartenairesView");
		});
	}

	/// <summary>
	/// Returning true lets Prism reuse the existing tab instance for every navigation request.
	/// </summary>
	public bool IsNavigationTarget(NavigationContext navigationContext)
	{
		return true;
	}

	public void OnNavigatedFrom(NavigationContext navigationContext)
	{

	}

	public void OnNavigatedTo(NavigationContext navigationContext)
	{
		// Reloads the list on each navigation to the tab, including returns to an existing
		// instance.
		RefreshCommand.Execute();
	}
}
