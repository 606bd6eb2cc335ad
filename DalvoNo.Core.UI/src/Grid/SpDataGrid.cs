/*
 * Implements a WPF control that turns an items source into a sortable, filterable, groupable grid
 * drawn by a separate GridSurface, which is placed inside the template's ScrollViewer, along with
 * an optional toolbar wired from named template parts. Data flows from ItemsSource into _items
 * (the source list itself or a copy). ApplyView then filters by per-column text and quick search,
 * sorts, keeps that result as _leaves, and optionally flattens it into group header rows as _view;
 * each pass ends by recomputing summaries and refreshing the surface. Sort and grouping live both
 * in bindable MappingName and direction properties and in resolved column fields, kept in step
 * through the _syncing flags. Selection is an index into View paired with a two-way SelectedItem.
 * Exports go through a save dialog and GridExporter, using ExportRows and GetExportColumns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace DalvoNo.Core.UI.Grid
{
    /// <summary>
    /// SpDataGrid — grille de données virtualisée en rendu vectoriel. Seules les lignes et
    /// colonnes visibles sont dessinées (<see cref="GridSurface"/>) ; l'en-tête est figé en dehors
    /// du défilement. Pensée pour dizaines de milliers de lignes — l'export se fait à partir des données réelles.
    /// La barre d'outils « flottante » (recherche, lignes filtrées, regroupement, export) est intégrée.
    /// </summary>
    [TemplatePart(Name = PartScroll, Type = typeof(ScrollViewer))]
    [ContentProperty(nameof(Columns))]
    public class SpDataGrid : Control
    {
        /// <summary>
        /// Only the ScrollViewer is declared as a template part; if the template lacks it, no
        /// surface is created and nothing is drawn, although toolbar parts are still wired.
        /// </summary>
        private const string PartScroll = "PART_Scroll";

        private ScrollViewer _scroll;
        /// <summary>
        /// A new surface is created on every OnApplyTemplate and becomes the ScrollViewer's
        /// content. It is null before a template is applied, which is why every call on it goes
        /// through ?. so that property callbacks fired early are harmless.
        /// </summary>
        private GridSurface _surface;

        // Barre d'outils intégrée (éléments nommés dans le template).
        private ButtonBase _filterToggleButton;
        private ButtonBase _groupButton;
        private ButtonBase _densityButton;
        private ButtonBase _resetButton;
        private Popup _groupPopup;
        private ItemsControl _groupHost;
        private ButtonBase _exportButton;
        private Popup _exportPopup;
        private ButtonBase _exportCsvButton;
        private ButtonBase _exportXlsxButton;
        private ButtonBase _exportPdfButton;
        private ButtonBase _toolbarCollapseButton;
        private ButtonBase _toolbarExpandButton;
        private TextBox _searchBox;

        /// <summary>
        /// Holds per-column filter text, combined with AND in Matches. SetColumnFilter removes a
        /// column's entry when its text becomes empty, and ClearAll empties the whole dictionary.
        /// </summary>
        private readonly Dictionary<GridColumn, string> _filters = new Dictionary<GridColumn, string>();
        /// <summary>
        /// Rebuilt from scratch by ComputeSummaries on every view pass. A column with no entry
        /// shows no footer text, either because its type is None or because no row gave a numeric
        /// value.
        /// </summary>
        private readonly Dictionary<GridColumn, string> _summaries = new Dictionary<GridColumn, string>();
        /// <summary>
        /// Holds group keys (the group column's display text) whose data rows are left out of the
        /// grouped view. It is cleared whenever the group column is resolved again or reset,
        /// because keys taken from one column mean nothing for another.
        /// </summary>
        private readonly HashSet<string> _collapsedGroups = new HashSet<string>();

        /// <summary>
        /// The three lists are related as follows. _items is the source as given, _leaves is the
        /// filtered and sorted result, and _view is what rows are drawn from. _view is null when no
        /// filtering, search, sort or grouping is active, and View then falls back to _items; when
        /// grouping is active, _view also contains GridGroupRow entries.
        /// </summary>
        private IList _items;     // source (mutable)
        private IList _view;      // lignes affichées : triées et éventuellement filtrées
        private IList _leaves;    // lignes de données (sans les en-têtes de groupe) — base des agrégats
        /// <summary>
        /// Refers to the source currently subscribed to. It is null both for sources that do not
        /// notify and after Unloaded, and OnGridLoaded relies on that null to know it must
        /// subscribe again.
        /// </summary>
        private INotifyCollectionChanged _itemsNotify;
        private GridColumn _groupColumn;
        private SpDataGridAutomationPeer _automationPeer;

        static SpDataGrid()
        {
            // Points the default style lookup at this type so that the theme's template for
            // SpDataGrid is applied.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SpDataGrid), new FrameworkPropertyMetadata(typeof(SpDataGrid)));
        }

        public SpDataGrid()
        {
            Focusable = true;
            IsTabStop = true;
            Columns = new ObservableCollection<GridColumn>();
            // Sort and grouping are stored by MappingName, so adding or removing columns must
            // resolve them again against the new list. Both Resolve calls run ApplyView, and the
            // group menu is rebuilt so it offers exactly the eligible columns.
            Columns.CollectionChanged += (_, __) =>
            {
                BuildGroupMenu();
                ResolveSort();
                ResolveGroup();
                RefreshSurface();
            };
            // Every command runs unconditionally, because RelayCommand is built here with only an
            // execute delegate; each simply forwards to the same method that the matching toolbar
            // button calls.
            GroupCommand = new RelayCommand(OnGroupCommand);
            ClearCommand = new RelayCommand(_ => ClearAll());
            ToggleFiltersCommand = new RelayCommand(_ => ToggleFilterRow());
            CycleDensityCommand = new RelayCommand(_ => CycleDensity());
            // A missing or non-string parameter falls back to CSV, while any other string reaches
            // DoExport's switch, where unknown formats end up as PDF.
            ExportCommand = new RelayCommand(p => DoExport(p as string ?? "csv"));
            Loaded += OnGridLoaded;
            Unloaded += OnGridUnloaded;
        }

        /// <summary>
        /// The subscription is restored only when Unloaded dropped it and the source still raises
        /// change notifications. A plain enumerable was copied once when it was set and is not read
        /// again here.
        /// </summary>
        private void OnGridLoaded(object sender, RoutedEventArgs e)
        {
            // réabonnement après un Unloaded (ex. changement d'onglet)
            if (_itemsNotify == null && ItemsSource is INotifyCollectionChanged notify)
            {
                _itemsNotify = notify;
                notify.CollectionChanged += OnItemsCollectionChanged;
                // The list is rebuilt because add, remove or replace events raised while the grid
                // was unloaded were never received.
                _items = Materialize(ItemsSource);
                ApplyView();
            }
        }

        /// <summary>
        /// Dropping the handler stops a source that outlives the grid from keeping it updated, and
        /// alive, while it is off screen. The surface's Teardown runs even when there was no
        /// subscription.
        /// </summary>
        private void OnGridUnloaded(object sender, RoutedEventArgs e)
        {
            if (_itemsNotify != null)
            {
                _itemsNotify.CollectionChanged -= OnItemsCollectionChanged;
                _itemsNotify = null;
            }
            _surface?.Teardown();
        }

        /// <summary>Colonnes de la grille.</summary>
        public ObservableCollection<GridColumn> Columns { get; }

        public ICommand GroupCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand ToggleFiltersCommand { get; }
        public ICommand CycleDensityCommand { get; }
        public ICommand ExportCommand { get; }

        /// <summary>Contrôle global des exports : reçoit le format, renvoie false pour refuser l'export.</summary>
        public static Func<string, bool> ExportGuard { get; set; }

        /// <summary>Fournisseurs globaux d'entrées de menu contextuel par ligne.</summary>
        public static IList<Func<SpDataGrid, object, IEnumerable<object>>> RowMenuProviders { get; } =
            new List<Func<SpDataGrid, object, IEnumerable<object>>>();

        /// <summary>Gestionnaires globaux de touches par ligne ; true = touche traitée.</summary>
        public static IList<Func<SpDataGrid, object, KeyEventArgs, bool>> RowKeyHandlers { get; } =
            new List<Func<SpDataGrid, object, KeyEventArgs, bool>>();

        /// <summary>Groupes proposés dans le menu « Regrouper ».</summary>
        public ObservableCollection<GridGroupMenuItem> GroupMenuItems { get; } = new ObservableCollection<GridGroupMenuItem>();

        /// <summary>Index de la ligne sélectionnée dans la vue courante (-1 si aucune).</summary>
        public int SelectedIndex { get; private set; } = -1;

        /// <summary>Titre utilisé pour nommer le fichier par défaut lors d'un export.</summary>
        public string ExportTitle { get; set; } = "Export";

        /// <summary>
        /// A change goes through HookItems, which swaps the change subscription and rebuilds the
        /// view at once.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource), typeof(IEnumerable), typeof(SpDataGrid),
            new PropertyMetadata(null, OnItemsSourceChanged));

        public static readonly DependencyProperty RowHeightProperty = DependencyProperty.Register(
            nameof(RowHeight), typeof(double), typeof(SpDataGrid), new PropertyMetadata(42.0, OnAppearanceChanged));

        public static readonly DependencyProperty HeaderRowHeightProperty = DependencyProperty.Register(
            nameof(HeaderRowHeight), typeof(double), typeof(SpDataGrid), new PropertyMetadata(42.0, OnAppearanceChanged));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public double RowHeight
        {
            get => (double)GetValue(RowHeightProperty);
            set => SetValue(RowHeightProperty, value);
        }

        public double HeaderRowHeight
        {
            get => (double)GetValue(HeaderRowHeightProperty);
            set => SetValue(HeaderRowHeightProperty, value);
        }

        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            nameof(SelectedItem), typeof(object), typeof(SpDataGrid),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemChanged));

        /// <summary>
        /// Runs when SelectedItem is set from outside, for example through a two-way binding. The
        /// index is recomputed with IndexOf on the current View, so an item that is filtered out or
        /// absent yields -1 while SelectedItem keeps its value. Internal paths that already know
        /// the index set _syncingSelection to skip this step.
        /// </summary>
        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = (SpDataGrid)d;
            if (grid._syncingSelection) return;
            grid.SelectedIndex = grid.View?.IndexOf(e.NewValue) ?? -1;
            grid._surface?.Repaint();
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        /// <summary>Colonne triée.</summary>
        public GridColumn SortColumn { get; private set; }

        /// <summary>Tri décroissant ?</summary>
        public bool SortDescending { get; private set; }

        /// <summary>
        /// These guards stop property-changed callbacks from running again while the grid itself
        /// writes the properties with SetCurrentValue. Without them, SetSort would run ApplyView
        /// once per property plus once more, and ClearAll would resolve the group it is clearing.
        /// </summary>
        private bool _syncingSelection;
        private bool _syncingSort;
        private bool _syncingGroup;

        public static readonly DependencyProperty SortMemberPathProperty = DependencyProperty.Register(
            nameof(SortMemberPath), typeof(string), typeof(SpDataGrid),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSortChanged));

        public static readonly DependencyProperty SortDirectionProperty = DependencyProperty.Register(
            nameof(SortDirection), typeof(GridSortDirection), typeof(SpDataGrid),
            new FrameworkPropertyMetadata(GridSortDirection.None, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSortChanged));

        /// <summary>Champ de tri (MappingName), si bindé.</summary>
        public string SortMemberPath
        {
            get => (string)GetValue(SortMemberPathProperty);
            set => SetValue(SortMemberPathProperty, value);
        }

        public GridSortDirection SortDirection
        {
            get => (GridSortDirection)GetValue(SortDirectionProperty);
            set => SetValue(SortDirectionProperty, value);
        }

        public static readonly DependencyProperty GroupMemberPathProperty = DependencyProperty.Register(
            nameof(GroupMemberPath), typeof(string), typeof(SpDataGrid),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnGroupChanged));

        public string GroupMemberPath
        {
            get => (string)GetValue(GroupMemberPathProperty);
            set => SetValue(GroupMemberPathProperty, value);
        }

        /// <summary>
        /// Only changes coming from outside reach ResolveSort; SetSort and ClearAll raise the flag
        /// and do the resolution themselves.
        /// </summary>
        private static void OnSortChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = (SpDataGrid)d;
            if (grid._syncingSort) return;
            grid.ResolveSort();
        }

        /// <summary>
        /// The first column whose MappingName equals SortMemberPath becomes the sort column. If no
        /// column matches yet, the grid stays unsorted but keeps the path, and the Columns handler
        /// resolves it again once matching columns are added.
        /// </summary>
        private void ResolveSort()
        {
            GridColumn column = null;
            if (!string.IsNullOrEmpty(SortMemberPath))
            {
                foreach (var c in Columns)
                {
                    if (c.MappingName == SortMemberPath) { column = c; break; }
                }
            }
            // SortDirection None clears the sort column even when the path matches, so the path
            // can stay bound while sorting is switched off; Descending is the only value that
            // reverses the comparison.
            SortColumn = SortDirection == GridSortDirection.None ? null : column;
            SortDescending = SortDirection == GridSortDirection.Descending;
            ApplyView();
        }

        /// <summary>
        /// Both bound properties are written with the callback silenced, so the view is rebuilt
        /// once at the end instead of after each write. SetCurrentValue keeps any existing binding
        /// while still pushing the value back through the two-way binding.
        /// </summary>
        private void SetSort(string member, GridSortDirection direction)
        {
            _syncingSort = true;
            SetCurrentValue(SortMemberPathProperty, member);
            SetCurrentValue(SortDirectionProperty, direction);
            _syncingSort = false;
            ResolveSort();
        }

        private static void OnGroupChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = (SpDataGrid)d;
            if (grid._syncingGroup) return;
            grid.ResolveGroup();
        }

        /// <summary>
        /// Matching works as in ResolveSort: the first column with the same MappingName wins, and
        /// an unmatched or empty path means no grouping.
        /// </summary>
        private void ResolveGroup()
        {
            _groupColumn = null;
            if (!string.IsNullOrEmpty(GroupMemberPath))
            {
                foreach (var c in Columns)
                {
                    if (c.MappingName == GroupMemberPath) { _groupColumn = c; break; }
                }
            }
            // Collapsed keys belonged to the previous group column, so they are dropped before the
            // view is rebuilt.
            _collapsedGroups.Clear();
            ApplyView();
        }

        /// <summary>Déclenché à la fin d'un clic ligne.</summary>
        public event EventHandler<GridRowEventArgs> RowTapped;

        public static readonly DependencyProperty RowTappedCommandProperty = DependencyProperty.Register(
            nameof(RowTappedCommand), typeof(ICommand), typeof(SpDataGrid), new PropertyMetadata(null));

        public ICommand RowTappedCommand
        {
            get => (ICommand)GetValue(RowTappedCommandProperty);
            set => SetValue(RowTappedCommandProperty, value);
        }

        /// <summary>Déclenché à la fin d'un double-clic ligne.</summary>
        public event EventHandler<GridRowEventArgs> RowDoubleTapped;

        public static readonly DependencyProperty RowDoubleTappedCommandProperty = DependencyProperty.Register(
            nameof(RowDoubleTappedCommand), typeof(ICommand), typeof(SpDataGrid), new PropertyMetadata(null));

        public ICommand RowDoubleTappedCommand
        {
            get => (ICommand)GetValue(RowDoubleTappedCommandProperty);
            set => SetValue(RowDoubleTappedCommandProperty, value);
        }

        /// <summary>Indique un chargement en cours ; affiche un voile sur la grille.</summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            nameof(IsBusy), typeof(bool), typeof(SpDataGrid), new PropertyMetadata(false));

        /// <summary>Quand vrai, le curseur est placé dans la recherche dès que la souris survole la grille.</summary>
        public static readonly DependencyProperty FocusOnHoverProperty = DependencyProperty.Register(
            nameof(FocusOnHover), typeof(bool), typeof(SpDataGrid), new PropertyMetadata(false));

        public bool FocusOnHover
        {
            get => (bool)GetValue(FocusOnHoverProperty);
            set => SetValue(FocusOnHoverProperty, value);
        }

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        /// <summary>Vrai si la vue est vide — affiche le message d'état vide.</summary>
        public static readonly DependencyProperty IsEmptyProperty = DependencyProperty.Register(
            nameof(IsEmpty), typeof(bool), typeof(SpDataGrid), new PropertyMetadata(true));

        public static readonly DependencyProperty EmptyTextProperty = DependencyProperty.Register(
            nameof(EmptyText), typeof(string), typeof(SpDataGrid), new PropertyMetadata("Aucune donnée à afficher"));

        public bool IsEmpty
        {
            get => (bool)GetValue(IsEmptyProperty);
            private set => SetValue(IsEmptyProperty, value);
        }

        public string EmptyText
        {
            get => (string)GetValue(EmptyTextProperty);
            set => SetValue(EmptyTextProperty, value);
        }

        public static readonly DependencyProperty RowToolTipTemplateProperty = DependencyProperty.Register(
            nameof(RowToolTipTemplate), typeof(DataTemplate), typeof(SpDataGrid), new PropertyMetadata(null));

        public static readonly DependencyProperty RowToolTipFilterProperty = DependencyProperty.Register(
            nameof(RowToolTipFilter), typeof(IValueConverter), typeof(SpDataGrid), new PropertyMetadata(null));

        public static readonly DependencyProperty ToolbarExtraProperty = DependencyProperty.Register(
            nameof(ToolbarExtra), typeof(object), typeof(SpDataGrid), new PropertyMetadata(null));
        public object ToolbarExtra { get => GetValue(ToolbarExtraProperty); set => SetValue(ToolbarExtraProperty, value); }

        /// <summary>Template personnalisé des info-bulles de ligne ; null = aucune info-bulle.
        /// Le DataContext exposé est la ligne survolée (filtrage éventuel via RowToolTipFilter).</summary>
        public DataTemplate RowToolTipTemplate
        {
            get => (DataTemplate)GetValue(RowToolTipTemplateProperty);
            set => SetValue(RowToolTipTemplateProperty, value);
        }

        /// <summary>Filtre par ligne : convertit la ligne en Boolean.
        /// Mauvais type, false ou exception = pas d'info-bulle.</summary>
        public IValueConverter RowToolTipFilter
        {
            get => (IValueConverter)GetValue(RowToolTipFilterProperty);
            set => SetValue(RowToolTipFilterProperty, value);
        }

        /// <summary>
        /// Decides per row whether a tooltip is shown. With no filter every row qualifies.
        /// Otherwise only a boxed true result counts, so null, a non-bool value or an exception
        /// thrown by the converter all suppress the tooltip instead of propagating.
        /// </summary>
        internal bool RowWantsToolTip(object row)
        {
            var filter = RowToolTipFilter;
            if (filter == null) return true;
            try
            {
                object ok = filter.Convert(row, typeof(bool), null, CultureInfo.CurrentCulture);
                return ok is bool b && b;
            }
            catch
            {
                return false;
            }
        }

        public static readonly DependencyProperty ShowFilterRowProperty = DependencyProperty.Register(
            nameof(ShowFilterRow), typeof(bool), typeof(SpDataGrid), new PropertyMetadata(false, OnAppearanceChanged));

        public static readonly DependencyProperty FilterRowHeightProperty = DependencyProperty.Register(
            nameof(FilterRowHeight), typeof(double), typeof(SpDataGrid), new PropertyMetadata(34.0, OnAppearanceChanged));

        public bool ShowFilterRow
        {
            get => (bool)GetValue(ShowFilterRowProperty);
            set => SetValue(ShowFilterRowProperty, value);
        }

        public double FilterRowHeight
        {
            get => (double)GetValue(FilterRowHeightProperty);
            set => SetValue(FilterRowHeightProperty, value);
        }

        public static readonly DependencyProperty ShowSummaryRowProperty = DependencyProperty.Register(
            nameof(ShowSummaryRow), typeof(bool), typeof(SpDataGrid), new PropertyMetadata(false, OnSummaryToggled));

        public static readonly DependencyProperty SummaryRowHeightProperty = DependencyProperty.Register(
            nameof(SummaryRowHeight), typeof(double), typeof(SpDataGrid), new PropertyMetadata(36.0, OnAppearanceChanged));

        private static void OnSummaryToggled(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SpDataGrid)d).RefreshSummaries();
        }

        /// <summary>Recalcule les totaux (à appeler après une modification des données).</summary>
        public void RefreshSummaries()
        {
            // Summaries are based on the filtered data rows, never on group headers, and fall back
            // to the raw source before the first view pass has set _leaves.
            ComputeSummaries(_leaves ?? _items);
            _surface?.Refresh();
        }

        public bool ShowSummaryRow
        {
            get => (bool)GetValue(ShowSummaryRowProperty);
            set => SetValue(ShowSummaryRowProperty, value);
        }

        public double SummaryRowHeight
        {
            get => (double)GetValue(SummaryRowHeightProperty);
            set => SetValue(SummaryRowHeightProperty, value);
        }

        public static readonly DependencyProperty ShowToolbarProperty = DependencyProperty.Register(
            nameof(ShowToolbar), typeof(bool), typeof(SpDataGrid), new PropertyMetadata(true));

        public static readonly DependencyProperty IsToolbarExpandedProperty = DependencyProperty.Register(
            nameof(IsToolbarExpanded), typeof(bool), typeof(SpDataGrid),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty QuickSearchTextProperty = DependencyProperty.Register(
            nameof(QuickSearchText), typeof(string), typeof(SpDataGrid),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnQuickSearchChanged));

        public bool ShowToolbar
        {
            get => (bool)GetValue(ShowToolbarProperty);
            set => SetValue(ShowToolbarProperty, value);
        }

        public bool IsToolbarExpanded
        {
            get => (bool)GetValue(IsToolbarExpandedProperty);
            set => SetValue(IsToolbarExpandedProperty, value);
        }

        public string QuickSearchText
        {
            get => (string)GetValue(QuickSearchTextProperty);
            set => SetValue(QuickSearchTextProperty, value);
        }

        /// <summary>
        /// Every change, including each keystroke when the search box is bound to this property,
        /// runs a full view pass over all source items.
        /// </summary>
        private static void OnQuickSearchChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SpDataGrid)d).ApplyView();
        }

        /// <summary>
        /// Valeur quelconque dont le changement force un repeindre complet de la surface.
        /// Utile quand la colonne de rendu ou l'état évolue hors source de données —
        /// ex. état d'export par ligne : lier cette propriété à un compteur incrémenté
        /// (<c>Progression += 1</c>) force la mise à jour des cellules.
        /// </summary>
        public static readonly DependencyProperty RepaintTokenProperty = DependencyProperty.Register(
            nameof(RepaintToken), typeof(object), typeof(SpDataGrid),
            new PropertyMetadata(null, OnRepaintTokenChanged));

        public object RepaintToken
        {
            get => GetValue(RepaintTokenProperty);
            set => SetValue(RepaintTokenProperty, value);
        }

        /// <summary>
        /// The view is not rebuilt here; the surface only redraws, so any new value, such as an
        /// incremented counter, refreshes the cells that are shown.
        /// </summary>
        private static void OnRepaintTokenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SpDataGrid)d)._surface?.Repaint();
        }

        /// <summary>Nombre de colonnes figées ancrées à gauche, hors défilement horizontal — ex. cases à cocher.</summary>
        public static readonly DependencyProperty FrozenColumnCountProperty = DependencyProperty.Register(
            nameof(FrozenColumnCount), typeof(int), typeof(SpDataGrid), new PropertyMetadata(0, OnAppearanceChanged));

        public int FrozenColumnCount
        {
            get => (int)GetValue(FrozenColumnCountProperty);
            set => SetValue(FrozenColumnCountProperty, value);
        }

        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
            nameof(CornerRadius), typeof(CornerRadius), typeof(SpDataGrid), new PropertyMetadata(new CornerRadius(10)));

        /// <summary>Rayon des coins arrondis du conteneur ; 0 = angles carrés.</summary>
        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public static readonly DependencyProperty RowBackgroundConverterProperty = DependencyProperty.Register(
            nameof(RowBackgroundConverter), typeof(IValueConverter), typeof(SpDataGrid),
            new PropertyMetadata(null, OnAppearanceChanged));

        /// <summary>
        /// Convertisseur optionnel transformant un enregistrement en Brush (ex. mise en évidence
        /// des lignes : priorité, retard...). Le résultat n'est appliqué que si aucune sélection
        /// ni survol n'est actifs sur la ligne.
        /// </summary>
        public IValueConverter RowBackgroundConverter
        {
            get => (IValueConverter)GetValue(RowBackgroundConverterProperty);
            set => SetValue(RowBackgroundConverterProperty, value);
        }

        /// <summary>
        /// Returns null when there is no converter, no record, or the converter returns something
        /// other than a Brush, leaving the surface to use its normal row background. Exceptions
        /// from the converter are not caught here.
        /// </summary>
        internal Brush GetRecordBackground(object record)
        {
            var conv = RowBackgroundConverter;
            return conv == null || record == null
                ? null
                : conv.Convert(record, typeof(Brush), null, Culture) as Brush;
        }

        /// <summary>
        /// Can run more than once in a control's lifetime, so the surface is replaced each time and
        /// toolbar handlers are moved from the old template elements to the new ones.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _scroll = GetTemplateChild(PartScroll) as ScrollViewer;
            if (_scroll != null)
            {
                // The surface receives the grid itself and reads its view, columns, brushes and
                // pens back from it, so it has to be created after the fields those members depend
                // on.
                _surface = new GridSurface(this);
                _scroll.Content = _surface;
                _surface.Refresh();
            }
            // The toolbar is wired even without a ScrollViewer, because its parts are looked up
            // one by one and each missing part is simply skipped.
            WireToolbar();
            BuildGroupMenu();
        }

        /// <summary>
        /// Garde le foyer clavier : quand la grille elle-même reçoit le focus (Focusable + IsTabStop),
        /// on le redistribue à la surface de rendu — seule « vraie » cible des touches — pour que les
        /// raccourcis de navigation répondent sans avoir à cliquer.
        /// </summary>
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            // Focus is forwarded only when the grid itself is the new target, so focus moving into
            // a child such as the search box is left alone and typing there is not taken away.
            if (ReferenceEquals(e.NewFocus, this)) _surface?.Focus();
        }

        private void WireToolbar()
        {
            // On détache d'abord sur tout élément déjà résolu : OnApplyTemplate peut s'exécuter plusieurs fois,
            // après quoi on se rattache aux éléments fraîchement résolus — évite les abonnements en double
            // (et donc les actions exécutées deux fois à chaque clic).
            Detach(_filterToggleButton, OnFilterToggleClick);
            Detach(_densityButton, OnDensityClick);
            Detach(_resetButton, OnResetClick);
            Detach(_groupButton, OnGroupButtonClick);
            Detach(_exportButton, OnExportButtonClick);
            Detach(_exportCsvButton, OnExportCsvClick);
            Detach(_exportXlsxButton, OnExportXlsxClick);
            Detach(_exportPdfButton, OnExportPdfClick);
            Detach(_toolbarCollapseButton, OnToolbarCollapseClick);
            Detach(_toolbarExpandButton, OnToolbarExpandClick);

            _filterToggleButton = GetTemplateChild("PART_FilterToggle") as ButtonBase;
            _densityButton = GetTemplateChild("PART_Density") as ButtonBase;
            _resetButton = GetTemplateChild("PART_Reset") as ButtonBase;
            _groupButton = GetTemplateChild("PART_Group") as ButtonBase;
            _groupPopup = GetTemplateChild("PART_GroupPopup") as Popup;
            _exportButton = GetTemplateChild("PART_Export") as ButtonBase;
            _exportPopup = GetTemplateChild("PART_ExportPopup") as Popup;
            _exportCsvButton = GetTemplateChild("PART_ExportCsv") as ButtonBase;
            _exportXlsxButton = GetTemplateChild("PART_ExportXlsx") as ButtonBase;
            _exportPdfButton = GetTemplateChild("PART_ExportPdf") as ButtonBase;
            _toolbarCollapseButton = GetTemplateChild("PART_ToolbarCollapse") as ButtonBase;
            _toolbarExpandButton = GetTemplateChild("PART_ToolbarExpand") as ButtonBase;
            _searchBox = GetTemplateChild("PART_Search") as TextBox;

            // Détache d'abord le gestionnaire de l'hôte précédemment résolu,
            // puis le rattache à l'hôte nouvellement résolu — les clics des éléments du menu remontent jusqu'à lui
            if (_groupHost != null)
            {
                // A fresh delegate wrapping the same method compares equal to the one that was
                // added, so RemoveHandler finds and removes it.
                _groupHost.RemoveHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnGroupItemClick));
            }

            _groupHost = GetTemplateChild("PART_GroupHost") as ItemsControl;
            if (_groupHost != null)
            {
                _groupHost.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnGroupItemClick));
            }

            Attach(_filterToggleButton, OnFilterToggleClick);
            Attach(_densityButton, OnDensityClick);
            Attach(_resetButton, OnResetClick);
            Attach(_groupButton, OnGroupButtonClick);
            Attach(_exportButton, OnExportButtonClick);
            Attach(_exportCsvButton, OnExportCsvClick);
            Attach(_exportXlsxButton, OnExportXlsxClick);
            Attach(_exportPdfButton, OnExportPdfClick);
            Attach(_toolbarCollapseButton, OnToolbarCollapseClick);
            Attach(_toolbarExpandButton, OnToolbarExpandClick);
        }

        /// <summary>
        /// SetCurrentValue changes the value without removing a binding set on IsToolbarExpanded by
        /// the host.
        /// </summary>
        private void OnToolbarCollapseClick(object sender, RoutedEventArgs e) => SetCurrentValue(IsToolbarExpandedProperty, false);

        private void OnToolbarExpandClick(object sender, RoutedEventArgs e)
        {
            SetCurrentValue(IsToolbarExpandedProperty, true);
            // la barre abritant la boîte de recherche vient tout juste d'être dépliée — on y place le curseur
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                new Action(() => _searchBox?.Focus()));
        }

        /// <summary>Clic dans le menu Regrouper : intercepté au niveau de l'hôte du menu,
        /// l'élément cliqué est retrouvé via son DataContext.</summary>
        private void OnGroupItemClick(object sender, RoutedEventArgs e)
        {
            // Any Click bubbling out of the menu host counts. Clicks whose original element does
            // not carry a GridGroupMenuItem as its DataContext are ignored.
            if ((e.OriginalSource as FrameworkElement)?.DataContext is GridGroupMenuItem item)
            {
                OnGroupCommand(item.Mapping);
            }
        }

        /// <summary>Colonnes exportables (hors colonnes template).</summary>
        internal List<GridColumn> GetExportColumns()
        {
            var result = new List<GridColumn>();
            foreach (var c in Columns)
            {
                // Template columns draw arbitrary content and have no text value to write into a
                // file, so they are left out of exports.
                if (c is GridTemplateColumn) continue;
                result.Add(c);
            }
            return result;
        }

        /// <summary>Toutes les lignes de données (vue filtrée, pas uniquement la page visible), sans en-têtes de groupe.</summary>
        internal IList ExportRows => _leaves ?? _items;

        private void OnExportButtonClick(object sender, RoutedEventArgs e)
        {
            // The export button only toggles the format popup; the export itself starts from one
            // of the format buttons.
            if (_exportPopup != null) _exportPopup.IsOpen = !_exportPopup.IsOpen;
        }

        private void OnExportCsvClick(object sender, RoutedEventArgs e) => DoExport("csv");
        private void OnExportXlsxClick(object sender, RoutedEventArgs e) => DoExport("xlsx");
        private void OnExportPdfClick(object sender, RoutedEventArgs e) => DoExport("pdf");
        internal void TriggerExport(string format) => DoExport(format);

        /// <summary>
        /// Shared by the toolbar buttons, ExportCommand and TriggerExport. The guard is checked
        /// first, then a save dialog opens with a default name built from ExportTitle, the chosen
        /// exporter writes the file, and the file is opened in its associated application. The
        /// popup is closed on every path, including a refused or cancelled export.
        /// </summary>
        private void DoExport(string format)
        {
            // The guard is a static shared by every grid in the process. Returning false cancels
            // silently: no dialog and no message.
            if (ExportGuard != null && !ExportGuard(format))
            {
                if (_exportPopup != null) _exportPopup.IsOpen = false;
                return;
            }
            string filter, ext;
            // The pattern only matches exactly "csv" and "xlsx", so any other string, including an
            // unknown format or one in a different case, is exported as PDF.
            switch (format)
            {
                case "csv": filter = "CSV (*.csv)|*.csv"; ext = "csv"; break;
                case "xlsx": filter = "Classeur Excel (*.xlsx)|*.xlsx"; ext = "xlsx"; break;
                default: filter = "Document PDF (*.pdf)|*.pdf"; ext = "pdf"; break;
            }

            // With the default title the suggested file name becomes "Export.csv"; an empty or
            // null title gives "export.csv" instead.
            var baseName = string.IsNullOrEmpty(ExportTitle) ? "export" : ExportTitle;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = filter,
                DefaultExt = ext,
                FileName = baseName + "." + ext
            };

            // ShowDialog returns a nullable bool, and only an explicit true, meaning a file was
            // chosen, leads to writing.
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    switch (format)
                    {
                        case "csv": GridExporter.ExportCsv(this, dlg.FileName); break;
                        case "xlsx": GridExporter.ExportXlsx(this, dlg.FileName); break;
                        default: GridExporter.ExportPdf(this, dlg.FileName); break;
                    }
                    // UseShellExecute makes the shell open the file with whatever application is
                    // associated with its extension. Failure at this step is swallowed, because
                    // the file already exists by then.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); }
                    catch { /* pas d'application associée — OK, le fichier a bien été créé */ }
                }
                catch (Exception ex)
                {
                    // A failure in any exporter is reported to the user with its message instead
                    // of being propagated to the caller of DoExport.
                    MessageBox.Show("Échec de l'export : " + ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            if (_exportPopup != null) _exportPopup.IsOpen = false;
        }

        private void OnFilterToggleClick(object sender, RoutedEventArgs e) => ToggleFilterRow();
        private void OnDensityClick(object sender, RoutedEventArgs e) => CycleDensity();
        private void OnResetClick(object sender, RoutedEventArgs e) => ClearAll();

        private void OnGroupButtonClick(object sender, RoutedEventArgs e)
        {
            if (_groupPopup != null) _groupPopup.IsOpen = !_groupPopup.IsOpen;
        }

        /// <summary>
        /// Attach and Detach accept a null button, which lets WireToolbar handle templates that
        /// leave out any of the optional toolbar parts.
        /// </summary>
        private static void Attach(ButtonBase button, RoutedEventHandler handler)
        {
            if (button != null) button.Click += handler;
        }

        private static void Detach(ButtonBase button, RoutedEventHandler handler)
        {
            if (button != null) button.Click -= handler;
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SpDataGrid)d).HookItems(e.NewValue as IEnumerable);
        }

        /// <summary>
        /// Detaches from the previous source before reading the new one, so an old collection no
        /// longer drives this grid. SelectedIndex is reset here, and ApplyView then recomputes it
        /// from SelectedItem against the new view.
        /// </summary>
        private void HookItems(IEnumerable newValue)
        {
            if (_itemsNotify != null) _itemsNotify.CollectionChanged -= OnItemsCollectionChanged;
            _items = Materialize(newValue);
            if (newValue is INotifyCollectionChanged notify)
            {
                _itemsNotify = notify;
                notify.CollectionChanged += OnItemsCollectionChanged;
            }
            else
            {
                _itemsNotify = null;
            }
            SelectedIndex = -1;
            ApplyView();
        }

        private void OnItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The whole view is rebuilt for any kind of change, including Reset and Move, without
            // looking at the event arguments. For an IList source Materialize returns the same
            // reference, so this is cheap, but a non-list source is copied again.
            _items = Materialize(ItemsSource); // reflète les ajout/suppression/remplacement en direct
            ApplyView();
        }

        /// <summary>
        /// A null source stays null, which ApplyView turns into a null view and IsEmpty true. An
        /// IList is used directly, so later changes to it are seen on the next pass. Any other
        /// enumerable is walked once into a new List of object.
        /// </summary>
        private static IList Materialize(IEnumerable source)
        {
            if (source == null) return null;
            if (source is IList list) return list;
            var copy = new List<object>();
            foreach (var item in source) copy.Add(item);
            return copy;
        }

        private static void OnAppearanceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SpDataGrid)d).RefreshSurface();
        }

        private void RefreshSurface() => _surface?.Refresh();

        /// <summary>
        /// The single place where the displayed rows are rebuilt. The steps are filter, then quick
        /// search, then sort, then grouping. It also refreshes the selection index, the empty flag,
        /// summaries, the surface and the automation structure, so every change to data, sort,
        /// group, filter or collapse state ends here.
        /// </summary>
        private void ApplyView()
        {
            var hasFilter = HasActiveFilter();
            var hasSearch = !string.IsNullOrEmpty(QuickSearchText);
            var sorted = SortColumn != null;
            // le regroupement s'applique ensuite — les en-têtes de groupe sont posés sur une copie
            var grouped = _groupColumn != null;
            IList result;
            if (_items == null)
                result = null;
            else if (!hasFilter && !hasSearch && !sorted)
                result = _items; // chemin rapide : la vue source EST la vue (zéro allocation)
            else
            {
                // Filters and quick search test the source in its own order, and only the items
                // that survive are copied and then sorted, so the source list itself is never
                // reordered.
                var culture = Culture;
                var list = new List<object>(_items.Count);
                foreach (var item in _items)
                {
                    if (hasFilter && !Matches(item, culture)) continue;
                    if (hasSearch && !QuickMatches(item, culture)) continue;
                    list.Add(item);
                }
                if (sorted)
                {
                    var column = SortColumn;
                    var descending = SortDescending;
                    // Each comparison calls GetSortValue on both rows, and descending order just
                    // negates the comparer's result. List.Sort is not stable, so rows with equal
                    // sort values may change their relative order between passes.
                    list.Sort((a, b) =>
                    {
                        var cmp = GridValueComparer.Compare(column.GetSortValue(a), column.GetSortValue(b));
                        return descending ? -cmp : cmp;
                    });
                }
                result = list;
            }
            // _leaves is always the ungrouped result, so exports, summaries and statistics never
            // contain group header rows and still include rows of collapsed groups.
            _leaves = result;
            // Grouping works on a new list even on the fast path, so the source is never changed.
            // Without grouping, _view is left null when the result is the source itself, and View
            // then returns _items.
            if (grouped && result != null)
                _view = BuildGroupedView(result);
            else
                _view = ReferenceEquals(result, _items) ? null : result;
            // The index is looked up again because filtering, sorting or grouping moves rows. In a
            // grouped view it counts header rows too: with headers A and B, the first data row
            // under B sits after both headers and the rows of A.
            SelectedIndex = SelectedItem != null && View != null ? View.IndexOf(SelectedItem) : -1;
            // The empty state follows data rows, not the grouped view, so a grid where every group
            // is collapsed still counts as non-empty.
            IsEmpty = (result?.Count ?? 0) == 0;
            // When result is null, _items is also null here, so ComputeSummaries receives null and
            // only clears the totals.
            ComputeSummaries(result ?? _items);
            _surface?.Refresh();
            // The automation peer exists only after UI Automation has asked for it, so this call
            // is skipped until then.
            _automationPeer?.InvalidateStructure();
        }

        /// <summary>
        /// Construit la vue groupée : séquence aplatie où chaque groupe démarre par un
        /// <see cref="GridGroupRow"/>, et où les groupes repliés ne livrent pas leurs lignes de données.
        /// Ordre des groupes = tri des clés (culture courante) ; le tri courant s'applique à l'intérieur de chaque groupe.
        /// </summary>
        private IList BuildGroupedView(IList leaves)
        {
            // Rows are bucketed by the group column's display text, so values that format
            // identically share a group. Within each bucket the incoming order, already sorted, is
            // kept.
            var culture = Culture;
            var map = new Dictionary<string, List<object>>();
            var keys = new List<string>();
            foreach (var item in leaves)
            {
                // A null display text is grouped under the empty key, and that key then sorts
                // among the others like any string.
                var k = _groupColumn.GetDisplayText(item, culture) ?? string.Empty;
                if (!map.TryGetValue(k, out var bucket))
                {
                    bucket = new List<object>();
                    map[k] = bucket;
                    keys.Add(k);
                }
                bucket.Add(item);
            }
            // Key order does not depend on the sort column. Keys are ordered as culture-aware
            // strings, so numeric text such as "10" sorts before "9".
            keys.Sort(StringComparer.CurrentCulture);

            var list = new List<object>();
            foreach (var k in keys)
            {
                var bucket = map[k];
                list.Add(new GridGroupRow { Key = k, Count = bucket.Count });
                // A collapsed group keeps its header, whose Count still reports the full bucket
                // size. For example, leaves A1, B1, A2 with A collapsed give: header A (2), header
                // B (1), B1.
                if (_collapsedGroups.Contains(k)) continue;
                list.AddRange(bucket);
            }
            return list;
        }

        /// <summary>Regroupe par la colonne indiquée (MappingName).</summary>
        public void GroupBy(string mappingName) => SetCurrentValue(GroupMemberPathProperty, mappingName);

        /// <summary>Retire le regroupement.</summary>
        public void ClearGrouping() => SetCurrentValue(GroupMemberPathProperty, null);

        /// <summary>Vrai si un regroupement actif est en place.</summary>
        public bool IsGrouped => _groupColumn != null;

        internal GridColumn GroupColumn => _groupColumn;

        internal bool IsGroupCollapsed(string key) => _collapsedGroups.Contains(key);

        /// <summary>
        /// Remove returns false when the key was absent, so the same call both collapses and
        /// expands. The whole view is rebuilt, which also recomputes SelectedIndex and the row
        /// count.
        /// </summary>
        internal void ToggleGroup(string key)
        {
            if (!_collapsedGroups.Remove(key)) _collapsedGroups.Add(key);
            ApplyView();
        }

        /// <summary>
        /// Each computed value is stored by column for GetSummaryText. Empty or null data leaves
        /// the dictionary cleared, so no footer shows any total.
        /// </summary>
        private void ComputeSummaries(IList data)
        {
            _summaries.Clear();
            if (data == null || data.Count == 0) return;
            foreach (var column in Columns)
            {
                if (column.SummaryType == GridSummaryType.None) continue;
                var text = ComputeSummary(column, data);
                if (text != null) _summaries[column] = text;
            }
        }

        /// <summary>
        /// Count counts every data row, whether or not it is numeric. The other types fold only
        /// rows where GetNumeric returns a value, so for values 2, null and 4 the sum is 6, n is 2
        /// and the average is 3.
        /// </summary>
        private string ComputeSummary(GridColumn column, IList data)
        {
            if (column.SummaryType == GridSummaryType.Count)
                return data.Count.ToString(Culture);

            // min and max start at the extreme doubles so the first numeric value replaces both. n
            // guards against printing those starting values when no row is numeric.
            double sum = 0, min = double.MaxValue, max = double.MinValue;
            int n = 0;
            foreach (var item in data)
            {
                var v = column.GetNumeric(item);
                if (v == null) continue;
                var d = v.Value;
                sum += d;
                if (d < min) min = d;
                if (d > max) max = d;
                n++;
            }
            if (n == 0) return null;

            // The format used is the column's SummaryFormat first, then a numeric column's own
            // Format, then N2, and it is applied with the current culture.
            var format = column.SummaryFormat ?? (column as GridNumericColumn)?.Format ?? "N2";
            string Fmt(double v) => v.ToString(format, Culture);

            switch (column.SummaryType)
            {
                // The prefix marks which aggregate is shown in the footer cell. A summary type not
                // handled here yields null and therefore no footer text.
                case GridSummaryType.Sum: return "Σ " + Fmt(sum);
                case GridSummaryType.Average: return "Moy " + Fmt(sum / n);
                case GridSummaryType.Min: return "Min " + Fmt(min);
                case GridSummaryType.Max: return "Max " + Fmt(max);
                default: return null;
            }
        }

        /// <summary>Agrégat précalculé pour la colonne (pied de page) ; null si aucun.</summary>
        internal string GetSummaryText(GridColumn column)
        {
            return _summaries.TryGetValue(column, out var text) ? text : null;
        }

        /// <summary>
        /// Aggregates the same way as ComputeSummary but returns every aggregate at once and does
        /// not depend on the column's SummaryType. RowCount counts every exportable row, while
        /// NumericCount counts only rows that gave a number.
        /// </summary>
        internal ColumnStats ComputeColumnStats(GridColumn column)
        {
            var data = ExportRows;
            // When nothing is numeric, the statistics carry only counts and their four strings
            // stay null.
            var stats = new ColumnStats { RowCount = data != null ? data.Count : 0 };
            if (data == null || data.Count == 0) return stats;

            double sum = 0, min = double.MaxValue, max = double.MinValue;
            int n = 0;
            foreach (var item in data)
            {
                var v = column.GetNumeric(item);
                if (v == null) continue;
                var d = v.Value;
                sum += d;
                if (d < min) min = d;
                if (d > max) max = d;
                n++;
            }
            stats.NumericCount = n;
            if (n == 0) return stats;

            var format = column.SummaryFormat ?? (column as GridNumericColumn)?.Format ?? "N2";
            string Fmt(double v) => v.ToString(format, Culture);
            stats.Sum = Fmt(sum);
            stats.Average = Fmt(sum / n);
            stats.Min = Fmt(min);
            stats.Max = Fmt(max);
            return stats;
        }

        /// <summary>
        /// Plain result holder. The numeric fields are already formatted strings in the column's
        /// format and culture, so the caller does not format them again.
        /// </summary>
        internal sealed class ColumnStats
        {
            public int RowCount;
            public int NumericCount;
            public string Sum, Average, Min, Max;
        }

        /// <summary>
        /// Entries with empty text do not count, so a filter dictionary holding only blanks still
        /// allows the fast path in ApplyView.
        /// </summary>
        private bool HasActiveFilter()
        {
            foreach (var kv in _filters)
            {
                if (!string.IsNullOrEmpty(kv.Value)) return true;
            }
            return false;
        }

        /// <summary>
        /// A row passes only if every non-empty column filter is found as a substring, ignoring
        /// case, in that column's filter text. A null cell text becomes empty and therefore fails
        /// any non-empty filter.
        /// </summary>
        private bool Matches(object item, CultureInfo culture)
        {
            foreach (var kv in _filters)
            {
                if (string.IsNullOrEmpty(kv.Value)) continue;
                var text = kv.Key.GetFilterText(item, culture) ?? string.Empty;
                if (text.IndexOf(kv.Value, StringComparison.CurrentCultureIgnoreCase) < 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike column filters, quick search passes a row as soon as any column's text contains
        /// the search text. Empty cells are skipped, so a row with no text in any column never
        /// matches.
        /// </summary>
        private bool QuickMatches(object item, CultureInfo culture)
        {
            var text = QuickSearchText;
            foreach (var column in Columns)
            {
                var cell = column.GetFilterText(item, culture);
                if (!string.IsNullOrEmpty(cell) && cell.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// An empty text removes the column's entry rather than storing a blank, and the view is
        /// rebuilt immediately.
        /// </summary>
        internal void SetColumnFilter(GridColumn column, string text)
        {
            if (string.IsNullOrEmpty(text)) _filters.Remove(column); else _filters[column] = text;
            ApplyView();
        }

        /// <summary>
        /// Setting the property goes through OnAppearanceChanged, so only the surface is refreshed;
        /// the view is not rebuilt.
        /// </summary>
        public void ToggleFilterRow() => ShowFilterRow = !ShowFilterRow;

        public void CycleDensity()
        {
            var h = RowHeight;
            // Cycles through three row heights. 42 becomes 52, 52 becomes 32, and 32 becomes 42. A
            // custom height is placed by the same thresholds; for example 40 becomes 52 and 60
            // becomes 32.
            RowHeight = h <= 33 ? 42 : h <= 43 ? 52 : 32;
        }

        /// <summary>
        /// Returns filters, collapsed groups, sort, grouping and quick search to their neutral
        /// state, then runs one final view pass. Bound sort and group properties receive the
        /// cleared values through SetCurrentValue.
        /// </summary>
        public void ClearAll()
        {
            _filters.Clear();
            _collapsedGroups.Clear();
            // The filter inputs shown by the surface are cleared as well, so they do not keep
            // showing text that _filters no longer holds.
            _surface?.ClearFilterInputs();
            // on neutralise les callbacks : Reset revient à l'état neutre, sans tri déclaré ni groupe déclaré
            _syncingSort = true;
            SetCurrentValue(SortMemberPathProperty, null);
            SetCurrentValue(SortDirectionProperty, GridSortDirection.None);
            _syncingSort = false;
            // The resolved fields are set by hand because the silenced callbacks will not run
            // ResolveSort to do it.
            SortColumn = null;
            SortDescending = false;
            _syncingGroup = true;
            SetCurrentValue(GroupMemberPathProperty, null);
            _syncingGroup = false;
            // Set directly for the same reason, and it also skips ResolveGroup's separate view
            // pass.
            _groupColumn = null;
            // This write is not silenced; if the text actually changes, OnQuickSearchChanged runs
            // a view pass of its own before the one below.
            SetCurrentValue(QuickSearchTextProperty, string.Empty);
            ApplyView();
        }

        /// <summary>Demande un tri sur une colonne (croissant ou décroissant) — utilisé par le menu d'en-tête.</summary>
        internal void SortBy(GridColumn column, bool descending)
        {
            // Columns that disallow sorting are ignored, as is a null column, so menu entries for
            // them do nothing.
            if (column == null || !column.AllowSorting) return;
            SetSort(column.MappingName, descending ? GridSortDirection.Descending : GridSortDirection.Ascending);
        }

        /// <summary>
        /// Rebuilt whenever columns change and on each template application. The menu always starts
        /// with the ungroup entry followed by eligible columns in column order.
        /// </summary>
        private void BuildGroupMenu()
        {
            GroupMenuItems.Clear();
            // The empty mapping is what OnGroupCommand treats as a request to remove the grouping.
            GroupMenuItems.Add(new GridGroupMenuItem { Label = "Aucun (dégrouper)", Mapping = string.Empty });
            foreach (var c in Columns)
            {
                // Template and checkbox columns are not offered for grouping, and neither are
                // columns without a MappingName, since grouping is resolved by that name.
                if (c is GridTemplateColumn || c is GridCheckBoxColumn) continue;
                if (string.IsNullOrEmpty(c.MappingName)) continue;
                GroupMenuItems.Add(new GridGroupMenuItem
                {
                    Label = string.IsNullOrEmpty(c.HeaderText) ? c.MappingName : c.HeaderText,
                    Mapping = c.MappingName
                });
            }
        }

        /// <summary>
        /// A non-string or empty parameter clears the grouping. Setting the same path again fires
        /// no property callback, so the view and the collapsed groups stay as they were.
        /// </summary>
        private void OnGroupCommand(object parameter)
        {
            if (parameter is string mapping && !string.IsNullOrEmpty(mapping)) GroupBy(mapping);
            else ClearGrouping();
            if (_groupPopup != null) _groupPopup.IsOpen = false;
        }

        /// <summary>
        /// The peer is created once and cached, so ApplyView and HandleRowClick can notify the same
        /// instance that UI Automation holds.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return _automationPeer ?? (_automationPeer = new SpDataGridAutomationPeer(this));
        }

        /// <summary>
        /// Checkbox cells are rendered as the text of their checked value, with an empty string
        /// when the value is null. Every other column uses its display text in the current culture.
        /// </summary>
        internal string GetCellText(GridColumn column, object record)
        {
            if (column is GridCheckBoxColumn cb)
            {
                var c = cb.GetChecked(record);
                return c == null ? string.Empty : c.ToString();
            }
            return column.GetDisplayText(record, Culture) ?? string.Empty;
        }

        /// <summary>
        /// Before a template has supplied a surface, the grid reports that no row has a screen
        /// rectangle.
        /// </summary>
        internal bool TryGetRowScreenRect(int viewIndex, out Rect rect)
        {
            if (_surface != null) return _surface.TryGetRowScreenRect(viewIndex, out rect);
            rect = Rect.Empty;
            return false;
        }

        internal bool TryGetCellScreenRect(int viewIndex, GridColumn column, out Rect rect)
        {
            if (_surface != null) return _surface.TryGetCellScreenRect(viewIndex, column, out rect);
            rect = Rect.Empty;
            return false;
        }

        /// <summary>
        /// Without a surface, no row counts as visible.
        /// </summary>
        internal bool IsRowVisible(int viewIndex) => _surface?.IsRowVisible(viewIndex) ?? false;

        /// <summary>Source complète (avant tri/filtre).</summary>
        internal IList Items => _items;

        /// <summary>Vue affichée (triée + filtrée).</summary>
        internal IList View => _view ?? _items;

        /// <summary>
        /// Counts the rows as drawn, so group headers are included and rows of collapsed groups are
        /// not.
        /// </summary>
        internal int RowCount => View?.Count ?? 0;

        internal CultureInfo Culture => CultureInfo.CurrentCulture;

        /// <summary>
        /// A new Typeface is built on each access, so a FontFamily change is picked up without any
        /// cache to invalidate.
        /// </summary>
        internal Typeface CellTypeface =>
            new Typeface(FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        internal Typeface HeaderTypeface =>
            new Typeface(FontFamily, FontStyles.Normal, HeaderFontWeight, FontStretches.Normal);

        // Couleurs du thème (dynamiques).
        #region Thème dynamique
        public Brush SurfaceBackground { get => (Brush)GetValue(SurfaceBackgroundProperty); set => SetValue(SurfaceBackgroundProperty, value); }
        public Brush HeaderBackground { get => (Brush)GetValue(HeaderBackgroundProperty); set => SetValue(HeaderBackgroundProperty, value); }
        public Brush HeaderForeground { get => (Brush)GetValue(HeaderForegroundProperty); set => SetValue(HeaderForegroundProperty, value); }
        public Brush RowForeground { get => (Brush)GetValue(RowForegroundProperty); set => SetValue(RowForegroundProperty, value); }
        public Brush AlternateRowBrush { get => (Brush)GetValue(AlternateRowBrushProperty); set => SetValue(AlternateRowBrushProperty, value); }
        public Brush HoverBrush { get => (Brush)GetValue(HoverBrushProperty); set => SetValue(HoverBrushProperty, value); }
        public Brush SelectionBrush { get => (Brush)GetValue(SelectionBrushProperty); set => SetValue(SelectionBrushProperty, value); }
        public Brush SelectionStroke { get => (Brush)GetValue(SelectionStrokeProperty); set => SetValue(SelectionStrokeProperty, value); }
        public Brush SummaryBackground { get => (Brush)GetValue(SummaryBackgroundProperty); set => SetValue(SummaryBackgroundProperty, value); }
        public Brush SummaryForeground { get => (Brush)GetValue(SummaryForegroundProperty); set => SetValue(SummaryForegroundProperty, value); }
        public Brush GroupHeaderBackground { get => (Brush)GetValue(GroupHeaderBackgroundProperty); set => SetValue(GroupHeaderBackgroundProperty, value); }
        public Brush GroupHeaderForeground { get => (Brush)GetValue(GroupHeaderForegroundProperty); set => SetValue(GroupHeaderForegroundProperty, value); }
        public Brush FilterRowBackground { get => (Brush)GetValue(FilterRowBackgroundProperty); set => SetValue(FilterRowBackgroundProperty, value); }
        public Brush ToolbarBackground { get => (Brush)GetValue(ToolbarBackgroundProperty); set => SetValue(ToolbarBackgroundProperty, value); }
        public Brush CheckBoxBackground { get => (Brush)GetValue(CheckBoxBackgroundProperty); set => SetValue(CheckBoxBackgroundProperty, value); }
        public Brush GridLinesBrush { get => (Brush)GetValue(GridLinesBrushProperty); set => SetValue(GridLinesBrushProperty, value); }
        public Brush HeaderSeparatorBrush { get => (Brush)GetValue(HeaderSeparatorBrushProperty); set => SetValue(HeaderSeparatorBrushProperty, value); }
        public double GridLineThickness { get => (double)GetValue(GridLineThicknessProperty); set => SetValue(GridLineThicknessProperty, value); }
        public FontWeight HeaderFontWeight { get => (FontWeight)GetValue(HeaderFontWeightProperty); set => SetValue(HeaderFontWeightProperty, value); }

        /// <summary>
        /// Each theme brush is registered through ThemeBrush, so changing any of them refreshes the
        /// surface.
        /// </summary>
        public static readonly DependencyProperty SurfaceBackgroundProperty = ThemeBrush(nameof(SurfaceBackground), "#FFFFFF");
        public static readonly DependencyProperty HeaderBackgroundProperty = ThemeBrush(nameof(HeaderBackground), "#FBFCFF");
        public static readonly DependencyProperty HeaderForegroundProperty = ThemeBrush(nameof(HeaderForeground), "#081C42");
        public static readonly DependencyProperty RowForegroundProperty = ThemeBrush(nameof(RowForeground), "#333333");
        public static readonly DependencyProperty AlternateRowBrushProperty = ThemeBrush(nameof(AlternateRowBrush), "#FBFCFE");
        public static readonly DependencyProperty HoverBrushProperty = ThemeBrush(nameof(HoverBrush), "#F3F7FF");
        public static readonly DependencyProperty SelectionBrushProperty = ThemeBrush(nameof(SelectionBrush), "#EFF3FE");
        public static readonly DependencyProperty SelectionStrokeProperty = ThemeBrush(nameof(SelectionStroke), "#1E54B7");
        public static readonly DependencyProperty SummaryBackgroundProperty = ThemeBrush(nameof(SummaryBackground), "#F9FAFB");
        public static readonly DependencyProperty SummaryForegroundProperty = ThemeBrush(nameof(SummaryForeground), "#081C42");
        public static readonly DependencyProperty GroupHeaderBackgroundProperty = ThemeBrush(nameof(GroupHeaderBackground), "#EEF3FB");
        public static readonly DependencyProperty GroupHeaderForegroundProperty = ThemeBrush(nameof(GroupHeaderForeground), "#102C60");
        public static readonly DependencyProperty FilterRowBackgroundProperty = ThemeBrush(nameof(FilterRowBackground), "#FAFBFD");
        public static readonly DependencyProperty ToolbarBackgroundProperty = ThemeBrush(nameof(ToolbarBackground), "#FCFDFF");
        public static readonly DependencyProperty CheckBoxBackgroundProperty = ThemeBrush(nameof(CheckBoxBackground), "#FFFFFF");
        /// <summary>
        /// Line brushes and thickness use OnLineChanged instead, because they feed the cached pens,
        /// which must be dropped before the surface redraws.
        /// </summary>
        public static readonly DependencyProperty GridLinesBrushProperty = DependencyProperty.Register(
            nameof(GridLinesBrush), typeof(Brush), typeof(SpDataGrid),
            new FrameworkPropertyMetadata(Brush("#F2F4F7"), OnLineChanged));
        public static readonly DependencyProperty HeaderSeparatorBrushProperty = DependencyProperty.Register(
            nameof(HeaderSeparatorBrush), typeof(Brush), typeof(SpDataGrid),
            new FrameworkPropertyMetadata(Brush("#E2E2E2"), OnLineChanged));
        public static readonly DependencyProperty GridLineThicknessProperty = DependencyProperty.Register(
            nameof(GridLineThickness), typeof(double), typeof(SpDataGrid),
            new FrameworkPropertyMetadata(1.0, OnLineChanged));
        public static readonly DependencyProperty HeaderFontWeightProperty = DependencyProperty.Register(
            nameof(HeaderFontWeight), typeof(FontWeight), typeof(SpDataGrid),
            new FrameworkPropertyMetadata(FontWeights.SemiBold, OnAppearanceChanged));
        #endregion

        /// <summary>
        /// Cached pens are created lazily on first use and reset to null whenever a line brush or
        /// the thickness changes.
        /// </summary>
        private Pen _rowLinePen, _headerLinePen;

        /// <summary>
        /// The row pen and the header pen share GridLineThickness and differ only in brush.
        /// </summary>
        internal Pen RowLinePen => _rowLinePen ?? (_rowLinePen = MakePen(GridLinesBrush, GridLineThickness));
        internal Pen HeaderLinePen => _headerLinePen ?? (_headerLinePen = MakePen(HeaderSeparatorBrush, GridLineThickness));

        private static DependencyProperty ThemeBrush(string name, string defaultHex)
            => DependencyProperty.Register(name, typeof(Brush), typeof(SpDataGrid),
                new FrameworkPropertyMetadata(Brush(defaultHex), OnAppearanceChanged));

        /// <summary>
        /// Clearing both caches makes the next access rebuild the pens from the current brush and
        /// thickness values.
        /// </summary>
        private static void OnLineChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = (SpDataGrid)d;
            grid._rowLinePen = null;
            grid._headerLinePen = null;
            grid.RefreshSurface();
        }

        /// <summary>
        /// A null brush falls back to a transparent one so a Pen can still be built. The pen is
        /// frozen when possible, so it cannot be modified and freezing is cheaper for repeated
        /// drawing.
        /// </summary>
        private static Pen MakePen(Brush brush, double thickness)
        {
            var pen = new Pen(brush ?? Brushes.Transparent, thickness);
            if (pen.CanFreeze) pen.Freeze();
            return pen;
        }

        /// <summary>
        /// Updates the index first and then SelectedItem with the callback silenced, so the index
        /// from the click is not replaced by an IndexOf lookup. Automation, the event and then the
        /// command follow, in that order.
        /// </summary>
        internal void HandleRowClick(int index, object record)
        {
            SelectedIndex = index;
            _syncingSelection = true;
            SelectedItem = record;
            _syncingSelection = false;
            _automationPeer?.RaiseSelectionChanged(record);
            var args = new GridRowEventArgs(record, index);
            RowTapped?.Invoke(this, args);
            // The command receives the row record, not the event arguments, and runs only if
            // CanExecute agrees.
            if (RowTappedCommand != null && RowTappedCommand.CanExecute(record))
                RowTappedCommand.Execute(record);
        }

        /// <summary>
        /// Double-click does not change the selection here; it only raises the event and the
        /// command, with the record as parameter.
        /// </summary>
        internal void HandleRowDoubleClick(int index, object record)
        {
            var args = new GridRowEventArgs(record, index);
            RowDoubleTapped?.Invoke(this, args);
            if (RowDoubleTappedCommand != null && RowDoubleTappedCommand.CanExecute(record))
                RowDoubleTappedCommand.Execute(record);
        }

        /// <summary>
        /// Indexes outside the view are ignored. Unlike HandleRowClick, this notifies no event,
        /// command or automation peer.
        /// </summary>
        internal void SelectIndex(int index)
        {
            if (View == null || index < 0 || index >= View.Count) return;
            SelectedIndex = index;
            _syncingSelection = true;
            SelectedItem = View[index];
            _syncingSelection = false;
        }

        /// <summary>Clic sur en-tête : cycle du tri croissant → décroissant selon l'état courant.</summary>
        internal void HandleHeaderClick(GridColumn column)
        {
            if (column == null || !column.AllowSorting) return;
            GridSortDirection direction;
            // Clicking the same column switches between ascending and descending and never returns
            // to no sort; clicking another column always starts ascending. For example, column A
            // descending followed by a click on A gives ascending.
            if (ReferenceEquals(SortColumn, column))
                direction = SortDirection == GridSortDirection.Ascending ? GridSortDirection.Descending : GridSortDirection.Ascending;
            else
                direction = GridSortDirection.Ascending;
            SetSort(column.MappingName, direction);
        }

        /// <summary>
        /// The brush is frozen because the same instance serves as the default value for every
        /// grid, so no grid can change it for the others.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
