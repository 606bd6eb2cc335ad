/*
 * Drives a two-level search pop-up. Input filters a shared level-one list, and the Return command
 * does one of three things: it expands the current level-one item into its level-two items,
 * selects a level-two item, or searches level-two items by text. Items holds the shown list, and
 * each assignment rebuilds ItemsView. Reading IsOpen may reset Items to the level-one list. Chosen
 * items leave through TL2SelectedItemEvent.
 */
using Prism.Commands;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Utils;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;

namespace DalvoNo.Core.Searching;
public abstract partial class MultiLevelSearchViewModel<TL1, TL2> : BindableBase, IMultiLevelSearchViewModel, IDisposable
	where TL1 : class
	where TL2 : class
{
	/// <summary>
	/// Initialised with an empty delegate so raising works without subscribers; Dispose sets it to
	/// null, which RaiseTL2SelectedItemEvent tolerates.
	/// </summary>
	public event EventHandler<SelectedItemEventArgs<TL2>> TL2SelectedItemEvent = delegate { };
	public event EventHandler<Exception> RechercheEchoueeEvent = delegate { };

	private IEnumerable<object>? items;
	protected CollectionLazyLoader<ObservableCollection<ForeignKeyEntity>, ForeignKeyEntity> fkLoader;
	protected CollectionLazyLoader<ObservableCollection<ForeignKeyEntity<Guid>>, ForeignKeyEntity<Guid>> fkLoaderGuid;
	protected abstract Task RefreshTL1Action(object obj = null);
	protected abstract Task<IEnumerable<TL2>> GetTL2FromInput(string input);
	protected abstract Task<IEnumerable<TL2>> GetTL2FromTL1(TL1 typeLevel1);

	private bool isScanning = false;
	public bool IsScanning { get => isScanning; set => isScanning = value; }

	/// <summary>
	/// Pop-up isopen, raised after selection of an item, after an input (if tl1 list displayed),
	/// and when we click on the "TypeLevel2"
	/// </summary>
	public bool IsOpen
	{
		get
		{
			if (!IsScanning)
			{
				ItemsView?.View?.Refresh(); //This fixes the filtering of the collectionviewsource
			}
			// Open only when Input is not AllTL2Str and there is something to show: a non-empty
			// filtered level-one view, or a non-empty level-two list. E.g. level one shown, input
			// "zz" matching nothing: closed.
			bool isOpen = Input != AllTL2Str && ((Items == Level1Items && ItemsView?.View?.IsEmpty == false) ||
				(Input != AllTL2Str && Items == Level2Items && Items?.Count() > 0));

			if (!isOpen)
			{
				// A closed pop-up always falls back to the level-one list, so this getter changes
				// state.
				Items = Level1Items;
				return isOpen;
			}

			// Makes the first visible item current, so Return acts on it without navigating.
			ItemsView?.View?.MoveCurrentToFirst();
			return isOpen;
		}
	}

	private string input;
	public string Input
	{
		get => input;
		set
		{
			SetProperty(ref input, value);
			// Blank or whitespace input while level two (or nothing) is shown returns to the
			// level-one list.
			if (value?.Trim() == string.Empty && (Items == Level2Items || Items == null))
				Items = Level1Items;
			RaisePropertyChanged(nameof(IsOpen));
		}
	}

	public ICommand ReturnCMD { get; set; }
	public ICommand RefreshCMD { get; set; }
	public ICommand ListNavigationCMD { get; set; }

	/// <summary>
	/// Static, so every instance with the same TL1 and TL2 shares it.
	/// </summary>
	private static IEnumerable<TL1> level1Items;
	public IEnumerable<TL1> Level1Items
	{
		get => level1Items; set
		{
			// Only accepted while the current list is null or empty; once it holds an item, later
			// assignments, including null, are ignored.
			if (level1Items?.Any() != true)
			{
				SetProperty(ref level1Items, value);
				Items = Level1Items;
			}
		}
	}

	private IEnumerable<TL2> level2Items;
	public IEnumerable<TL2> Level2Items { get => level2Items; set => level2Items = value; }

	public IEnumerable<object> Items
	{
		get => items;
		set
		{
			SetProperty(ref items, value);
			if (items == null)
				return;

			// Each assignment builds a new view, dropping the previous filter and current
			// position.
			ItemsView = new()
			{
				Source = items
			};
			// Level-two lists stay unfiltered; other lists keep items whose text contains Input
			// ignoring case, or everything when Input is AllTL2Str.
			if (Level2Items != value && ItemsView != null)
			{
				ItemsView.View.Filter = new Predicate<object>(o =>
				{
					return o.ToString().ToLower().Contains(Input.ToLower()) || Input == AllTL2Str;
				});
			}
		}
	}

	private CollectionViewSource itemsView;

	public CollectionViewSource ItemsView
	{
		get => itemsView;
		set => SetProperty(ref itemsView, value);
	}

	public MultiLevelSearchViewModel()
	{
		Input = string.Empty;
		PropertyChanged += OnPropertyChanged;

		ListNavigationCMD = new DelegateCommand<object>(ListNavigation);
		ReturnCMD = new DelegateCommand<object>(async (o) => await ReturnCMDAction(o));
		RefreshCMD = new DelegateCommand<object>(async (o) => await RefreshTL1Action(o));
	}

	private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName != nameof(Input) || isScanning)
			return;

		ItemsView?.View.Refresh();
	}

	protected void RaiseTL2SelectedItemEvent(TL2 selectedItem)
	{
		TL2SelectedItemEvent?.Invoke(this, new SelectedItemEventArgs<TL2>() { SelectedItem = selectedItem });
	}

	private async Task ReturnCMDAction(object o)
	{
		// The command parameter must be a view model of this type; anything else does nothing.
		if (o is MultiLevelSearchViewModel<TL1, TL2> viewModel)
		{
			viewModel.ItemsView?.View?.Refresh();

			// The current item of the filtered view decides the step: level one expands, level two
			// selects, none searches by text.
			if (viewModel.ItemsView?.View?.CurrentItem is TL1 level1Instance)
			{
				Level2Items = await GetTL2FromTL1(level1Instance);
				// No children sets Input to AllTL2Str, closing the pop-up; one child is selected
				// at once; several become the shown list.
				if (Level2Items == null || !Level2Items.Any())
				{
					viewModel.Input = AllTL2Str;
				}
				else
				{
					Items = Level2Items;

					if (Level2Items?.Count() == 1)
					{
						this.RaiseTL2SelectedItemEvent(Level2Items.First());
						viewModel.Input = AllTL2Str;
					}
				}
			}
			else if (viewModel.ItemsView?.View?.CurrentItem is TL2 level2Instance)
			{
				viewModel.Input = AllTL2Str;
				Items = Level1Items;
				this.RaiseTL2SelectedItemEvent(level2Instance);
			}
			else
			{
				// E.g. a search returning one item selects it; zero or several become the shown
				// list.
				Level2Items = await GetTL2FromInput(Input);
				if (Level2Items != null && Level2Items.Count() == 1)
				{

					this.RaiseTL2SelectedItemEvent(Level2Items.First());
					viewModel.Input = AllTL2Str;
				}
				else
				{
					Items = Level2Items;
				}
			}

			RaisePropertyChanged(nameof(IsOpen));
		}
	}

	private void ListNavigation(object o)
	{
		if (o is string arg)
		{
			// "UP" moves back, any other string moves forward, and non-string parameters are
			// ignored.
			if (arg == "UP")
			{
				ItemsView.View?.MoveCurrentToPrevious();
				return;
			}

			ItemsView.View?.MoveCurrentToNext();
			return;
		}
	}

	public void Dispose()
	{
		PropertyChanged -= OnPropertyChanged;
		TL2SelectedItemEvent = null;
		Level1Items = null;
		Level2Items = null;
		Items = null;
		ItemsView = null;

		GC.SuppressFinalize(this);
		GC.Collect();
	}

	private async Task RefreshCMDAction(object o)
	{
		await RefreshTL1Action(o);
	}
}
