using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Windows;
using DalvoNo.Core.Searching;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Instances.Transfert;

/// <summary>
/// VM de la boîte de dialogue de recherche-sélection d'une instance cible pour le
/// transfert d'une ligne. Panneau de recherche
/// (<see cref="SearchViewModel{TEntity}"/>) et liste des instances trouvées.
/// L'appelant passe via les paramètres du dialogue (<see cref="OnDialogOpened"/>)
/// la désignation du produit à transférer et l'id de l'instance source à exclure
/// de la liste cible. Validation : l'opérateur sélectionne une instance puis
/// « Transférer » ferme avec <see cref="ButtonResult.OK"/> + paramètre
/// <c>destinationId</c>.
/// </summary>
public class TransfertLigneInstanceDialogViewModel : BindableBase, IDialogAware
{
	private readonly SortieVenteChifaRepository _repository;
	private int _excludeId;
	private Expression<Func<SortieVenteChifaSet, bool>>? _basePredicate;
	private string? _produitLabel;
	private bool _isLoading;
	private InstanceCibleDto? _selectedInstance;

	public string Title => "Transférer la ligne";
	public event Action<IDialogResult>? RequestClose;

	public SearchViewModel<SortieVenteChifaSet> SearchViewModel { get; }

	/// <summary>Désignation du produit à transférer.</summary>
	public string? ProduitLabel
	{
		get => _produitLabel;
		private set => SetProperty(ref _produitLabel, value);
	}

	public bool IsLoading
	{
		get => _isLoading;
		private set
		{
			if (SetProperty(ref _isLoading, value))
				RaisePropertyChanged(nameof(ShowEmptyState));
		}
	}

	public bool ShowEmptyState => !IsLoading && Instances.Count == 0;

	public InstanceCibleDto? SelectedInstance
	{
		get => _selectedInstance;
		set
		{
			if (SetProperty(ref _selectedInstance, value))
				ConfirmCommand.RaiseCanExecuteChanged();
		}
	}

	public ObservableCollection<InstanceCibleDto> Instances { get; } = new();
	public DelegateCommand ConfirmCommand { get; }
	public DelegateCommand CancelCommand { get; }

	public TransfertLigneInstanceDialogViewModel(
		SortieVenteChifaRepository repository,
		FixedCriterionDefinitionsFactory<SortieVenteChifaSet> criterionDefinitionsFactory)
	{
		_repository = repository;
		SearchViewModel = new SearchViewModel<SortieVenteChifaSet>(
			repository.DbContextFactory, criterionDefinitionsFactory);

		ConfirmCommand = new DelegateCommand(Confirm, () => SelectedInstance != null);
		CancelCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));

		// Every new search reloads the list, and the base filter is put back if the injected
		// predicate was cleared.
		SearchViewModel.LinqPredicateGenerated += (_, _) =>
		{
			SearchViewModel.InjectedAndPredicate ??= _basePredicate; // le filtre de base reste toujours appliqué
			LoadAsync();
		};
	}

	private void Confirm()
	{
		if (SelectedInstance is null) return;
		var result = new DialogParameters { { "destinationId", SelectedInstance.Id } };
		RequestClose?.Invoke(new DialogResult(ButtonResult.OK, result));
	}

	public bool CanCloseDialog() => true;

	public void OnDialogClosed() => SearchViewModel.Dispose();

	/// <summary>
	/// Parameters are read first so the base predicate captures the excluded id before the first
	/// load.
	/// </summary>
	public void OnDialogOpened(IDialogParameters parameters)
	{
		if (parameters.TryGetValue<string>("produit", out var produit)) ProduitLabel = produit;
		// Without "excludeId", _excludeId stays 0, so only an instance with id 0 would be left
		// out.
		parameters.TryGetValue<int>("excludeId", out _excludeId);

		// Only unsettled instances other than the source are offered as targets.
		_basePredicate = s => s.IsInstance && !s.IsInstanceReglee && s.Id != _excludeId;
		SearchViewModel.InjectedAndPredicate = _basePredicate;
		LoadAsync();
	}

	/// <summary>
	/// Called without await from the constructor event and OnDialogOpened, so two loads may
	/// overlap.
	/// </summary>
	private async Task LoadAsync()
	{
		IsLoading = true;
		try
		{
			// Falls back to the base predicate when the search panel has produced none yet.
			var predicate = SearchViewModel.GeneratedLinqPredicate ?? _basePredicate;
			var items = await _repository.GetInstancesCiblesAsync(predicate);
			// The collection is bound to the view, so it is changed on the UI thread.
			await Application.Current.Dispatcher.InvokeAsync(() =>
			{
				var previousId = SelectedInstance?.Id;
				Instances.Clear();
				foreach (var dto in items) Instances.Add(dto);
				// Keeps the selection across reloads only if the same instance is still in the
				// results; otherwise it is cleared and Confirm is disabled.
				SelectedInstance = previousId is { } id ? Instances.FirstOrDefault(i => i.Id == id) : null;
				RaisePropertyChanged(nameof(ShowEmptyState));
			});
		}
		finally { IsLoading = false; }
	}
}
