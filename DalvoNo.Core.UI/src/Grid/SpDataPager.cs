/*
 * Cuts an in-memory IList into pages and shows navigation buttons for them. Setting Source,
 * PageSize or PageIndex runs RefreshSourcePaging, which recomputes PageCount, clamps PageIndex and
 * copies the current page's rows into a new list exposed as PagedSource. Changes to PageIndex or
 * PageCount then reach UpdateState, which refreshes the label, enables or disables the
 * first/previous/next/last buttons and redraws the page-number strip from ComputeSlots. PageIndex
 * can also be driven without a Source, with PageCount set from outside. The template parts are
 * looked up in OnApplyTemplate, and each click only writes PageIndex, so every navigation takes
 * the same property-change path.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DalvoNo.Core.UI.Grid
{
    // Pagination standard : navigation (premier / précédent / numéros / suivant / dernier)
    // + libellé « Page x / n ». Les numéros insèrent des « … » (gaps) autour de la page courante.
    [TemplatePart(Name = "PART_First", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Prev", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Next", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Last", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Label", Type = typeof(System.Windows.Controls.TextBlock))]
    [TemplatePart(Name = "PART_Numbers", Type = typeof(System.Windows.Controls.Panel))]
    public class SpDataPager : Control
    {
        /// <summary>
        /// Template parts found in OnApplyTemplate; any of them may be null if the template lacks
        /// it, so each use is null-checked.
        /// </summary>
        private ButtonBase? _first, _prev, _next, _last;
        private System.Windows.Controls.TextBlock? _label;
        /// <summary>
        /// The subscribed source is kept so the handler can be removed when Source changes or the
        /// control unloads.
        /// </summary>
        private INotifyCollectionChanged? _sourceIncc;

        // Source paginee en memoire : le pager en extrait la page courante.
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register(
                nameof(Source),
                typeof(System.Collections.IList),
                typeof(SpDataPager),
                new PropertyMetadata(null, OnSourceChanged));

        // Taille de page, 10 par defaut.
        public static readonly DependencyProperty PageSizeProperty =
            DependencyProperty.Register(
                nameof(PageSize),
                typeof(int),
                typeof(SpDataPager),
                new PropertyMetadata(10, OnPageSizeChanged));

        // Lignes de la page courante extraites de Source.
        private static readonly DependencyPropertyKey PagedSourcePropertyKey =
            DependencyProperty.RegisterReadOnly(
                nameof(PagedSource),
                typeof(System.Collections.IEnumerable),
                typeof(SpDataPager),
                new PropertyMetadata(null));

        public static readonly DependencyProperty PagedSourceProperty =
            PagedSourcePropertyKey.DependencyProperty;

        /// <summary>
        /// Reentrancy guard: setting PageCount or PageIndex inside RefreshSourcePaging fires
        /// callbacks that call it again, and those nested calls return at once.
        /// </summary>
        private bool _refreshingSource;

        // Combo de taille de page dans le pager.
        public static readonly DependencyProperty ShowPageSizeSelectorProperty =
            DependencyProperty.Register(
                nameof(ShowPageSizeSelector),
                typeof(bool),
                typeof(SpDataPager),
                new PropertyMetadata(false));

        /// <summary>
        /// Sizes offered by the page-size combo; a PageSize outside this list leaves the combo with
        /// no selection.
        /// </summary>
        private static readonly int[] TaillesProposees = { 25, 50, 100, 200 };

        private ComboBox? _pageSizeCombo;

        public bool ShowPageSizeSelector
        {
            get => (bool)GetValue(ShowPageSizeSelectorProperty);
            set => SetValue(ShowPageSizeSelectorProperty, value);
        }

        // Page courante : 1-based par defaut
        public static readonly DependencyProperty PageIndexProperty =
            DependencyProperty.Register(
                nameof(PageIndex),
                typeof(int),
                typeof(SpDataPager),
                new FrameworkPropertyMetadata(
                    1,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnPageIndexChanged));

        public static readonly DependencyProperty PageCountProperty =
            DependencyProperty.Register(
                nameof(PageCount),
                typeof(int),
                typeof(SpDataPager),
                new PropertyMetadata(0, OnPageCountChanged));

        /// <summary>
        /// Shares OnPageCountChanged so that switching the index base re-clamps PageIndex and
        /// redraws the navigation.
        /// </summary>
        public static readonly DependencyProperty ZeroBasedProperty =
            DependencyProperty.Register(
                nameof(ZeroBased),
                typeof(bool),
                typeof(SpDataPager),
                new PropertyMetadata(false, OnPageCountChanged));

        // Affichage des numeros de page et nombre maximal de numeros
        // (7 par defaut).
        public static readonly DependencyProperty ShowPageNumbersProperty =
            DependencyProperty.Register(
                nameof(ShowPageNumbers),
                typeof(bool),
                typeof(SpDataPager),
                new PropertyMetadata(true, OnPageCountChanged));

        /// <summary>
        /// Values below 5 are raised to 5 in UpdateNumbers, since ComputeSlots needs room for first
        /// page, gap, current, gap and last page.
        /// </summary>
        public static readonly DependencyProperty MaxPageNumbersProperty =
            DependencyProperty.Register(
                nameof(MaxPageNumbers),
                typeof(int),
                typeof(SpDataPager),
                new PropertyMetadata(7, OnPageCountChanged));

        static SpDataPager()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(SpDataPager),
                new FrameworkPropertyMetadata(typeof(SpDataPager)));
        }

        private const string TagCurrent = "Current";
        private const string TagGap = "Gap";

        // Zone des numeros : les boutons sont reutilises d'une mise a jour a l'autre.
        private System.Windows.Controls.Panel? _numbersHost;
        /// <summary>
        /// Button pool for the number strip, kept across updates; button i shows slot i of
        /// _slotPages.
        /// </summary>
        private readonly List<Button> _numberButtons = new List<Button>();
        /// <summary>
        /// Page numbers for the strip, 0 meaning a gap; also read by OnNumberClick to turn a
        /// clicked button back into a page.
        /// </summary>
        private readonly List<int> _slotPages = new List<int>();

        public SpDataPager()
        {
            Loaded += OnPagerLoaded;
            Unloaded += OnPagerUnloaded;
        }

        /// <summary>
        /// Resubscribes to the source (the handler is removed in Unloaded) and refreshes, so edits
        /// made while unloaded show up.
        /// </summary>
        private void OnPagerLoaded(object sender, RoutedEventArgs e)
        {
            if (_sourceIncc == null) return;
            // Removing before adding keeps a single subscription if Loaded fires twice without
            // Unloaded in between.
            _sourceIncc.CollectionChanged -= OnSourceCollectionChanged;
            _sourceIncc.CollectionChanged += OnSourceCollectionChanged;
            RefreshSourcePaging();
        }

        /// <summary>
        /// Unhooks from the source so the collection no longer calls into a pager that is off
        /// screen.
        /// </summary>
        private void OnPagerUnloaded(object sender, RoutedEventArgs e)
        {
            if (_sourceIncc != null)
                _sourceIncc.CollectionChanged -= OnSourceCollectionChanged;
        }

        public event EventHandler? PageChanged;
        public event EventHandler? PageSizeChanged;

        // Source complete a paginer (IList, ex : ObservableCollection<T>).
        public System.Collections.IList? Source
        {
            get => (System.Collections.IList?)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        // Taille de page.
        public int PageSize
        {
            get => (int)GetValue(PageSizeProperty);
            set => SetValue(PageSizeProperty, value);
        }

        // La page courante, a lier a l'ItemsSource de la grille.
        public System.Collections.IEnumerable? PagedSource
        {
            get => (System.Collections.IEnumerable?)GetValue(PagedSourceProperty);
            private set => SetValue(PagedSourcePropertyKey, value);
        }

        /// <summary>
        /// Moves the CollectionChanged subscription from the old source to the new one; a plain
        /// IList without change notification is paged once and only re-paged by later property
        /// changes.
        /// </summary>
        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pager = (SpDataPager)d;
            if (pager._sourceIncc != null)
                pager._sourceIncc.CollectionChanged -= pager.OnSourceCollectionChanged;
            pager._sourceIncc = e.NewValue as INotifyCollectionChanged;
            if (pager._sourceIncc != null)
                pager._sourceIncc.CollectionChanged += pager.OnSourceCollectionChanged;
            pager.RefreshSourcePaging();
        }

        private static void OnPageSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => ((SpDataPager)d).RefreshSourcePaging();

        private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
            => RefreshSourcePaging();

        /// <summary>
        /// Rebuilds PagedSource from Source; PagedSource is a new list each time, so the grid sees
        /// a fresh ItemsSource.
        /// </summary>
        private void RefreshSourcePaging()
        {
            // Nested calls from the PageCount and PageIndex callbacks end here; the outer call
            // finishes the extraction with the final values.
            if (_refreshingSource) return;
            _refreshingSource = true;
            try
            {
                var source = Source;
                if (source == null || source.Count == 0)
                {
                    // Empty or missing source: no pages and no rows; the label still reads "Page 1
                    // / 1" because UpdateState floors both numbers at 1.
                    PageCount = 0;
                    PagedSource = null;
                    return;
                }
                // A PageSize of zero or below is treated as 1 so the division below is valid.
                int ps = Math.Max(1, PageSize);
                // For example 23 rows with PageSize 10 give ceil(2.3) = 3 pages.
                PageCount = (int)Math.Ceiling(source.Count / (double)ps);
                int first = FirstIndex;
                int last = LastIndex;
                // Bring PageIndex into range after PageCount shrank, e.g. page 5 of a source now
                // holding 3 pages becomes page 3.
                if (PageIndex < first) PageIndex = first;
                else if (PageIndex > last) PageIndex = last;

                // Start row of the page: with 23 rows, PageSize 10 and 1-based PageIndex 3, (3 -
                // 1) * 10 = 20.
                int pageIdx = (ZeroBased ? PageIndex : PageIndex - 1) * ps;

                // The last page may be short: min(10, 23 - 20) = 3 rows, indexes 20 to 22.
                int count = Math.Min(ps, source.Count - pageIdx);
                var list = new List<object>(count);
                for (int i = pageIdx; i < pageIdx + count; i++)
                    list.Add(source[i]);
                PagedSource = list;
            }
            finally { _refreshingSource = false; }
        }

        // Page courante 1-based (defaut) ou 0-based selon ZeroBased.
        public int PageIndex
        {
            get => (int)GetValue(PageIndexProperty);
            set => SetValue(PageIndexProperty, value);
        }

        public int PageCount
        {
            get => (int)GetValue(PageCountProperty);
            set => SetValue(PageCountProperty, value);
        }

        // Si true : PageIndex est 0-based ; la reference est appliquee partout
        // (bornes, navigation, libelle).
        public bool ZeroBased
        {
            get => (bool)GetValue(ZeroBasedProperty);
            set => SetValue(ZeroBasedProperty, value);
        }

        // Affiche les numeros de page autour de la page courante.
        public bool ShowPageNumbers
        {
            get => (bool)GetValue(ShowPageNumbersProperty);
            set => SetValue(ShowPageNumbersProperty, value);
        }

        // Nombre maximal de numeros affiches (plancher a 5).
        public int MaxPageNumbers
        {
            get => (int)GetValue(MaxPageNumbersProperty);
            set => SetValue(MaxPageNumbersProperty, value);
        }

        private int FirstIndex => ZeroBased ? 0 : 1;
        private int LastIndex => ZeroBased ? Math.Max(0, PageCount - 1) : Math.Max(1, PageCount);

        /// <summary>
        /// Called for each template applied; handlers on the previous parts are removed first so a
        /// template change leaves no handlers on old buttons and none doubled on new ones.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Detach(_first, OnFirst);
            Detach(_prev, OnPrev);
            Detach(_next, OnNext);
            Detach(_last, OnLast);
            _first = GetTemplateChild("PART_First") as ButtonBase;
            _prev = GetTemplateChild("PART_Prev") as ButtonBase;
            _next = GetTemplateChild("PART_Next") as ButtonBase;
            _last = GetTemplateChild("PART_Last") as ButtonBase;
            _label = GetTemplateChild("PART_Label") as System.Windows.Controls.TextBlock;
            // Detache les boutons numerotes de l'ancienne zone avant de prendre
            // la nouvelle (changement de template).
            foreach (var b in _numberButtons)
                b.Click -= OnNumberClick;
            // The pool belongs to the previous host panel; clearing it makes UpdateNumbers create
            // fresh buttons in the new PART_Numbers.
            _numberButtons.Clear();
            _numbersHost = GetTemplateChild("PART_Numbers") as System.Windows.Controls.Panel;
            Attach(_first, OnFirst);
            Attach(_prev, OnPrev);
            Attach(_next, OnNext);
            Attach(_last, OnLast);

            // Combo de taille de page.
            if (_pageSizeCombo != null)
                _pageSizeCombo.SelectionChanged -= OnPageSizeSelected;
            _pageSizeCombo = GetTemplateChild("PART_PageSize") as ComboBox;
            if (_pageSizeCombo != null)
            {
                _pageSizeCombo.ItemsSource = TaillesProposees;
                // Preselect the current size only when it is one of the offered values.
                _pageSizeCombo.SelectedItem = Array.IndexOf(TaillesProposees, PageSize) >= 0
                    ? PageSize
                    : null;
                // Subscribing after the initial selection keeps that assignment from running
                // OnPageSizeSelected.
                _pageSizeCombo.SelectionChanged += OnPageSizeSelected;
            }
            UpdateState();
        }

        /// <summary>
        /// A new size resets to the first page, since the old index refers to rows that have moved.
        /// </summary>
        private void OnPageSizeSelected(object sender, SelectionChangedEventArgs e)
        {
            // Ignore une selection vide ou identique a la taille courante.
            if (_pageSizeCombo?.SelectedItem is not int size || size == PageSize) return;
            PageSize = size;
            PageIndex = FirstIndex;
            PageSizeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Refresh runs only when a Source is set; without one the control just reflects PageIndex
        /// and PageCount given by the caller, and PageChanged still fires.
        /// </summary>
        private static void OnPageIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pager = (SpDataPager)d;
            pager.UpdateState();
            // Recalcule la page extraite de la source.
            if (pager.Source != null)
                pager.RefreshSourcePaging();
            pager.PageChanged?.Invoke(pager, EventArgs.Empty);
        }

        // Ramene PageIndex dans les bornes si besoin, sinon met a jour l'affichage.
        private static void OnPageCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pager = (SpDataPager)d;
            // Setting PageIndex here goes through OnPageIndexChanged, which calls UpdateState
            // itself, so only one of the two branches is needed; with zero pages the index is left
            // as is.
            if (pager.PageCount > 0 && pager.PageIndex > pager.LastIndex)
                pager.PageIndex = pager.LastIndex;
            else
                pager.UpdateState();
        }

        private void UpdateState()
        {
            // Number shown to the user is 1-based in both modes: ZeroBased PageIndex 0 is
            // displayed as page 1.
            int current = ZeroBased ? PageIndex + 1 : PageIndex;
            if (_label != null)
                _label.Text = $"Page {Math.Max(1, current)} / {Math.Max(1, PageCount)}";

            // On the first page previous and first are disabled; on the last page next and last
            // are; with zero pages LastIndex equals FirstIndex, so all four are off.
            bool canPrev = PageIndex > FirstIndex;
            bool canNext = PageIndex < LastIndex;
            if (_first != null) _first.IsEnabled = canPrev;
            if (_prev != null) _prev.IsEnabled = canPrev;
            if (_next != null) _next.IsEnabled = canNext;
            if (_last != null) _last.IsEnabled = canNext;

            UpdateNumbers(Math.Max(1, current), Math.Max(1, PageCount));
        }

        // Recalcule l'elision puis met a jour les boutons de la zone numeros.
        // Les boutons existants sont reutilises ; seules les valeurs modifiees
        // sont reaffectees.
        private void UpdateNumbers(int current, int count)
        {
            // Without a PART_Numbers panel only the label and arrow buttons are updated.
            if (_numbersHost == null) return;
            if (!ShowPageNumbers)
            {
                _numbersHost.Visibility = Visibility.Collapsed;
                return;
            }
            _numbersHost.Visibility = Visibility.Visible;

            // Pages a afficher, 0 indique un gap.
            ComputeSlots(current, count, Math.Max(5, MaxPageNumbers), _slotPages);

            // Complete le pool de boutons si besoin.
            while (_numberButtons.Count < _slotPages.Count)
            {
                var btn = new System.Windows.Controls.Button { Focusable = false };
                // Style is looked up from the host panel so a resource defined in the template or
                // above applies to the generated buttons.
                if (_numbersHost.TryFindResource("PagerNumberButton") is Style slotStyle)
                    btn.Style = slotStyle;
                btn.Click += OnNumberClick;
                _numberButtons.Add(btn);
                _numbersHost.Children.Add(btn);
            }

            // The pool never shrinks; buttons beyond the slots needed now are collapsed rather
            // than removed.
            for (int i = 0; i < _numberButtons.Count; i++)
            {
                var btn = _numberButtons[i];
                if (i >= _slotPages.Count)
                {
                    btn.Visibility = Visibility.Collapsed;
                    continue;
                }
                int page = _slotPages[i];
                btn.Visibility = Visibility.Visible;

                // A gap shows an ellipsis, takes no clicks and has an empty automation name.
                if (page == 0)
                {
                    SetIfChanged(btn, ContentControl.ContentProperty, "…");
                    SetIfChanged(btn, FrameworkElement.TagProperty, TagGap);
                    btn.IsHitTestVisible = false;
                    AutomationProperties.SetName(btn, string.Empty);
                }
                else
                {
                    SetIfChanged(btn, ContentControl.ContentProperty, BoxedPage(page));
                    SetIfChanged(btn, FrameworkElement.TagProperty, page == current ? TagCurrent : null);

                    // The current page button is tagged for styling and cannot be clicked, as it
                    // would not change PageIndex.
                    btn.IsHitTestVisible = (page != current);
                    AutomationProperties.SetName(btn, string.Concat("Page ", page.ToString()));
                }
            }
        }

        /// <summary>
        /// Skips the write when the value is already there, so reused buttons only change where
        /// their slot changed.
        /// </summary>
        private static void SetIfChanged(DependencyObject d, DependencyProperty dp, object value)
        {
            if (!Equals(d.GetValue(dp), value))
                d.SetValue(dp, value);
        }

        // Cache des libelles numeriques : evite une allocation de chaine a chaque
        // mise a jour pour les 255 premieres pages.
        private static readonly string[] PageTexts = new string[256];

        /// <summary>
        /// Cache slots run from 0 to 255; pages from 256 up get a new string on each call.
        /// </summary>
        private static string BoxedPage(int page)
        {
            if (page >= PageTexts.Length) return page.ToString();
            return PageTexts[page] ??= page.ToString();
        }

        // Calcul des pages a afficher dans la zone numeros (0 = gap « … »),
        // pour une largeur max >= 5.
        public static void ComputeSlots(int current, int count, int max, List<int> slots)
        {
            // Worked case with max 7 and count 20: inner is 1, current 3 gives 1 2 3 4 5 … 20,
            // current 18 gives 1 … 16 17 18 19 20, current 10 gives 1 … 9 10 11 … 20.
            slots.Clear();
            if (count <= max)
            {
                for (int p = 1; p <= count; p++) slots.Add(p);
                return;
            }
            // With an even max the centre layout holds max - 1 slots, e.g. max 8 still gives one
            // neighbour on each side.
            int inner = (max - 5) / 2; // pages de part et d'autre de la page courante au centre
            // Start layout: current lies within the first max - 2 pages shown, so no gap is needed
            // before it.
            if (current <= max - 3)
            {
                // Debut : premieres pages, gap, derniere page.
                for (int p = 1; p <= max - 2; p++) slots.Add(p);
                slots.Add(0);
                slots.Add(count);
                return;
            }

            // End layout: current lies within the last max - 3 pages shown, so no gap is needed
            // after it.
            if (current >= count - (max - 4))
            {
                // Fin : premiere page, gap, dernieres pages.
                slots.Add(1);
                slots.Add(0);
                for (int p = count - (max - 3); p <= count; p++) slots.Add(p);
                return;
            }

            // Centre : premiere page, gap, voisines de la page courante, gap, derniere page.
            slots.Add(1);
            slots.Add(0);
            // Neighbours run from current - inner to current + inner, which stays between the two
            // gaps because the start and end cases took the pages near the edges.
            for (int p = current - inner; p <= current + inner; p++) slots.Add(p);
            slots.Add(0);
            slots.Add(count);
        }

        private void OnNumberClick(object sender, RoutedEventArgs e)
        {
            // The clicked button's position in the pool is its slot index; a stale button outside
            // the current slot list is ignored.
            int index = _numberButtons.IndexOf((Button)sender);
            if (index < 0 || index >= _slotPages.Count) return;
            int page = _slotPages[index];
            // Un gap n'est pas cliquable.
            if (page <= 0) return;
            // Slots hold 1-based page numbers, so ZeroBased mode subtracts one before assigning.
            int target = ZeroBased ? page - 1 : page;
            PageIndex = Math.Clamp(target, FirstIndex, LastIndex);
        }

        private void OnFirst(object sender, RoutedEventArgs e) => PageIndex = FirstIndex;
        /// <summary>
        /// Previous and next step by one and clamp at the ends, so an extra click on a boundary
        /// leaves PageIndex unchanged.
        /// </summary>
        private void OnPrev(object sender, RoutedEventArgs e) => PageIndex = Math.Max(FirstIndex, PageIndex - 1);
        private void OnNext(object sender, RoutedEventArgs e) => PageIndex = Math.Min(LastIndex, PageIndex + 1);
        private void OnLast(object sender, RoutedEventArgs e) => PageIndex = LastIndex;

        /// <summary>
        /// Null-tolerant helpers, because a template may leave out any navigation button.
        /// </summary>
        private static void Attach(ButtonBase? button, RoutedEventHandler handler)
        {
            if (button != null) button.Click += handler;
        }

        private static void Detach(ButtonBase? button, RoutedEventHandler handler)
        {
            if (button != null) button.Click -= handler;
        }
    }
}
