/*
 * An inline date picker is rendered from three bound collections (day cells, month cells and year
 * cells), and only the collection for the current View is filled at any time. Every change to
 * SelectedDate, DisplayDate, FocusedDate, Minimum, Maximum or View ends in Rebuild, which refills
 * that collection and recomputes HeaderText. Template buttons, keyboard handling and the select
 * commands only change those properties, so rendering always follows from property callbacks.
 * Minimum and Maximum decide which cells are enabled, and picking a day goes through Commit, which
 * sets SelectedDate and raises DateSelected.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DalvoNo.Core.UI.Input;

/// <summary>
/// Inline calendar with three navigation levels (days → months → years) that
/// share the same <c>DisplayDate</c>/<c>FocusedDate</c> state. Picking a day
/// updates <see cref="SelectedDate"/> and raises <see cref="DateSelected"/>.
/// </summary>
[TemplatePart(Name = PartPrev, Type = typeof(ButtonBase))]
[TemplatePart(Name = PartNext, Type = typeof(ButtonBase))]
[TemplatePart(Name = PartHeader, Type = typeof(ButtonBase))]
public class SpCalendar : Control
{
    /// <summary>
    /// OnApplyTemplate looks up the navigation buttons by these names; if a template lacks one of
    /// them, that button's navigation is simply not wired.
    /// </summary>
    private const string PartPrev = "PART_Prev";
    private const string PartNext = "PART_Next";
    private const string PartHeader = "PART_Header";

    /// <summary>
    /// The template buttons are kept so their Click handlers can be detached when a new template is
    /// applied.
    /// </summary>
    private ButtonBase? _prev;
    private ButtonBase? _next;
    private ButtonBase? _header;
    /// <summary>
    /// This flag is true while Rebuild runs, so a property callback fired during a build returns at
    /// once instead of rebuilding recursively. It does not merge the separate rebuilds triggered by
    /// successive property sets.
    /// </summary>
    private bool _building;

    #region Dependency properties

    /// <summary>
    /// Binds two-way by default; a new non-null value also moves FocusedDate and, if needed,
    /// DisplayDate to that date.
    /// </summary>
    public static readonly DependencyProperty SelectedDateProperty =
        DependencyProperty.Register(
            nameof(SelectedDate),
            typeof(DateTime?),
            typeof(SpCalendar),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectionChanged));

    /// <summary>
    /// Selects the month, year or decade shown; the day grid uses only its year and month.
    /// </summary>
    public static readonly DependencyProperty DisplayDateProperty =
        DependencyProperty.Register(
            nameof(DisplayDate),
            typeof(DateTime),
            typeof(SpCalendar),
            new PropertyMetadata(DateTime.Today, OnViewStateChanged));

    /// <summary>
    /// Keyboard cursor day in the Days view, moved by HandleDayKey and marked on the matching cell.
    /// </summary>
    public static readonly DependencyProperty FocusedDateProperty =
        DependencyProperty.Register(
            nameof(FocusedDate),
            typeof(DateTime),
            typeof(SpCalendar),
            new PropertyMetadata(DateTime.Today, OnViewStateChanged));

    /// <summary>
    /// Compared by date part only; null means there is no lower bound. Maximum below works the same
    /// way for the upper bound.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(
            nameof(Minimum),
            typeof(DateTime?),
            typeof(SpCalendar),
            new PropertyMetadata(null, OnViewStateChanged));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(
            nameof(Maximum),
            typeof(DateTime?),
            typeof(SpCalendar),
            new PropertyMetadata(null, OnViewStateChanged));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius),
            typeof(CornerRadius),
            typeof(SpCalendar),
            new PropertyMetadata(new CornerRadius(12)));

    public static readonly DependencyProperty ViewProperty =
        DependencyProperty.Register(
            nameof(View),
            typeof(CalendarView),
            typeof(SpCalendar),
            new PropertyMetadata(CalendarView.Days, OnViewStateChanged));

    /// <summary>
    /// HeaderText is read-only for callers and is written only by UpdateHeader through this key.
    /// </summary>
    private static readonly DependencyPropertyKey HeaderTextKey =
        DependencyProperty.RegisterReadOnly(
            nameof(HeaderText),
            typeof(string),
            typeof(SpCalendar),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty HeaderTextProperty = HeaderTextKey.DependencyProperty;

    #endregion

    /// <summary>
    /// Makes the control pick up the theme style keyed on its own type.
    /// </summary>
    static SpCalendar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SpCalendar),
            new FrameworkPropertyMetadata(typeof(SpCalendar)));
    }

    /// <summary>
    /// The collections must exist before Rebuild fills them. Day headers are built once here from
    /// the current culture and are not rebuilt later.
    /// </summary>
    public SpCalendar()
    {
        Days = new ObservableCollection<CalendarDayCell>();
        DayHeaders = new ObservableCollection<string>();
        Months = new ObservableCollection<CalendarUnitCell>();
        Years = new ObservableCollection<CalendarUnitCell>();
        // A command parameter that is not a cell becomes null, and the Pick methods ignore it.
        SelectDayCommand = new UiCommand(p => PickDay(p as CalendarDayCell));
        SelectMonthCommand = new UiCommand(p => PickMonth(p as CalendarUnitCell));
        SelectYearCommand = new UiCommand(p => PickYear(p as CalendarUnitCell));
        Focusable = true;
        // SetCurrentValue changes the value without replacing its source, so a later binding or
        // style can still supply it. Each call here also triggers a Rebuild.
        SetCurrentValue(DisplayDateProperty, DateTime.Today);
        SetCurrentValue(FocusedDateProperty, DateTime.Today);
        BuildDayHeaders();
        Rebuild();
    }

    #region CLR accessors

    public DateTime? SelectedDate { get => (DateTime?)GetValue(SelectedDateProperty); set => SetValue(SelectedDateProperty, value); }
    public DateTime DisplayDate { get => (DateTime)GetValue(DisplayDateProperty); set => SetValue(DisplayDateProperty, value); }
    public DateTime FocusedDate { get => (DateTime)GetValue(FocusedDateProperty); set => SetValue(FocusedDateProperty, value); }
    public DateTime? Minimum { get => (DateTime?)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public DateTime? Maximum { get => (DateTime?)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public CalendarView View { get => (CalendarView)GetValue(ViewProperty); set => SetValue(ViewProperty, value); }
    public string HeaderText => (string)GetValue(HeaderTextProperty);

    public ObservableCollection<CalendarDayCell> Days { get; }
    public ObservableCollection<string> DayHeaders { get; }
    public ObservableCollection<CalendarUnitCell> Months { get; }
    public ObservableCollection<CalendarUnitCell> Years { get; }

    public ICommand SelectDayCommand { get; }
    public ICommand SelectMonthCommand { get; }
    public ICommand SelectYearCommand { get; }

    #endregion

    /// <summary>Raised when a day is picked.</summary>
    public event EventHandler<DateTime>? DateSelected;

    public event EventHandler? Cancelled;

    #region Data binding

    /// <summary>
    /// Example: when a day in another month is selected, FocusedDate becomes that day and
    /// DisplayDate becomes the 1st of its month, then the grid is rebuilt. Clearing the selection
    /// to null leaves focus and display unchanged and only rebuilds.
    /// </summary>
    private static void OnSelectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (SpCalendar)d;
        if (e.NewValue is DateTime d0)
        {
            c.SetCurrentValue(FocusedDateProperty, d0.Date);
            if (d0.Year != c.DisplayDate.Year || d0.Month != c.DisplayDate.Month)
            {
                c.SetCurrentValue(DisplayDateProperty, new DateTime(d0.Year, d0.Month, 1));
            }
        }
        c.Rebuild();
    }

    private static void OnViewStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((SpCalendar)d).Rebuild();

    /// <summary>
    /// Only the collection for the current View is regenerated; the other two keep whatever they
    /// last held.
    /// </summary>
    private void Rebuild()
    {
        if (_building)
        {
            return;
        }

        _building = true;
        try
        {
            switch (View)
            {
                case CalendarView.Months:
                    BuildMonths();
                    break;
                case CalendarView.Years:
                    BuildYears();
                    break;
                default:
                    BuildDays();
                    break;
            }

            UpdateHeader();
        }
        finally
        {
            _building = false;
        }
    }

    /// <summary>
    /// Rotates the culture's abbreviated names so the first column is the culture's first day of
    /// week. With Monday (1) as first day, the indices taken are 1 through 6, then 0.
    /// </summary>
    private void BuildDayHeaders()
    {
        var format = CultureInfo.CurrentCulture.DateTimeFormat;
        var day = format.AbbreviatedDayNames;
        var first = (int)format.FirstDayOfWeek;
        DayHeaders.Clear();
        for (var i = 0; i < 7; i++)
        {
            DayHeaders.Add(ShortDayName(day[(first + i) % 7]));
        }
    }

    /// <summary>
    /// Fills a fixed six-week grid of 42 cells beginning on the week start at or before the 1st of
    /// the displayed month.
    /// </summary>
    private void BuildDays()
    {
        var culture = CultureInfo.CurrentCulture;
        var first = new DateTime(DisplayDate.Year, DisplayDate.Month, 1);
        var dayOfWeek = (int)culture.DateTimeFormat.FirstDayOfWeek;
        // Example: a month starting on a Wednesday (3) with weeks starting Monday (1) gives (3 - 1
        // + 7) % 7 = 2, so the grid begins two days before the 1st.
        var offset = ((int)first.DayOfWeek - dayOfWeek + 7) % 7;
        var totalDays = (first - DateTime.MinValue.Date).TotalDays;
        // Lead-in days are capped by how many days exist before the 1st, so the displayed month at
        // the very first supported date gets no leading days instead of going below
        // DateTime.MinValue.
        var start = first.AddDays(-Math.Min(offset, (int)Math.Min(totalDays, 7)));
        var today = DateTime.Today;
        var focused = FocusedDate.Date;
        // The number of days left before DateTime.MaxValue; the loop stops early there, so the
        // last supported month yields fewer than 42 cells.
        var maxDays = (DateTime.MaxValue.Date - start).TotalDays;

        Days.Clear();
        for (var i = 0; i < 42; i++)
        {
            if (i > maxDays)
            {
                break;
            }

            var d = start.AddDays(i);
            Days.Add(new CalendarDayCell
            {
                Date = d,
                Label = d.Day.ToString(culture),
                IsCurrentMonth = d.Month == DisplayDate.Month && d.Year == DisplayDate.Year,
                IsToday = d == today,
                IsSelected = SelectedDate.HasValue && d == SelectedDate.Value.Date,
                IsFocused = d == focused,
                IsEnabled = InRange(d),
                IsWeekend = d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday,
            });
        }
    }

    /// <summary>
    /// A month cell is enabled when any day from its 1st to its last day lies within
    /// Minimum..Maximum.
    /// </summary>
    private void BuildMonths()
    {
        var names = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedMonthNames;
        var nowMonth = DateTime.Today;
        Months.Clear();
        for (var m = 1; m <= 12; m++)
        {
            var monthStart = new DateTime(DisplayDate.Year, m, 1);
            var monthEnd = monthStart.AddMonths(1).AddDays(-1);
            Months.Add(new CalendarUnitCell
            {
                Value = m,
                Label = Capitalize(names[m - 1]),
                IsSelected = SelectedDate.HasValue
                             && SelectedDate.Value.Year == DisplayDate.Year
                             && SelectedDate.Value.Month == m,
                IsCurrent = nowMonth.Year == DisplayDate.Year && nowMonth.Month == m,
                IsEnabled = RangeOverlaps(monthStart, monthEnd),
            });
        }
    }

    /// <summary>
    /// Builds twelve cells: the year before the decade, the ten decade years and the year after.
    /// For 1987, decadeStart is 1980 and the cells run from 1979 to 1990. Years outside 1..9999 are
    /// skipped, so the first decade yields only ten cells.
    /// </summary>
    private void BuildYears()
    {
        var culture = CultureInfo.CurrentCulture;
        var nowYear = DateTime.Today.Year;
        var decadeStart = DisplayDate.Year - (DisplayDate.Year % 10);
        Years.Clear();
        for (var i = -1; i <= 10; i++)
        {
            var year = decadeStart + i;
            if (year < 1 || year > 9999)
            {
                continue;
            }

            var yearStart = new DateTime(year, 1, 1);
            var yearEnd = new DateTime(year, 12, 31);
            Years.Add(new CalendarUnitCell
            {
                Value = year,
                Label = year.ToString(culture),
                IsSelected = SelectedDate.HasValue && SelectedDate.Value.Year == year,
                IsCurrent = nowYear == year,
                IsEnabled = RangeOverlaps(yearStart, yearEnd),
            });
        }
    }

    private void UpdateHeader()
    {
        var culture = CultureInfo.CurrentCulture;
        // The Years header shows only the ten decade years, without the neighbouring cells. The
        // Days header uses the culture's month name, capitalised.
        string header = View switch
        {
            CalendarView.Months => DisplayDate.Year.ToString(culture),
            CalendarView.Years => (DisplayDate.Year - (DisplayDate.Year % 10)) + " – " +
                                  ((DisplayDate.Year - (DisplayDate.Year % 10)) + 9),
            _ => Capitalize(DisplayDate.ToString("MMMM yyyy", culture)),
        };
        SetValue(HeaderTextKey, header);
    }

    #endregion

    #region Commands

    /// <summary>
    /// Disabled cells are ignored even if the command is invoked directly.
    /// </summary>
    private void PickDay(CalendarDayCell? cell)
    {
        if (cell is null || !cell.IsEnabled)
        {
            return;
        }

        Commit(cell.Date);
    }

    private void PickMonth(CalendarUnitCell? cell)
    {
        if (cell is null || !cell.IsEnabled)
        {
            return;
        }

        // Drills down into the day grid of the chosen month in the displayed year.
        DisplayDate = new DateTime(DisplayDate.Year, cell.Value, 1);
        View = CalendarView.Days;
    }

    private void PickYear(CalendarUnitCell? cell)
    {
        if (cell is null || !cell.IsEnabled)
        {
            return;
        }

        var day = Math.Min(DisplayDate.Month, 12);
        // Moves to the chosen year, keeping the displayed month, and then shows that year's
        // months.
        DisplayDate = new DateTime(cell.Value, day, 1);
        View = CalendarView.Months;
    }

    /// <summary>
    /// Setting SelectedDate runs OnSelectionChanged, which refocuses and rebuilds, before
    /// DateSelected is raised, so handlers see the updated grid. Any time of day is dropped.
    /// </summary>
    private void Commit(DateTime date)
    {
        SelectedDate = date.Date;
        DateSelected?.Invoke(this, date.Date);
    }

    #endregion

    #region Template plumbing

    /// <summary>
    /// Handlers are removed from the previous template's buttons first, so a reapplied template
    /// leaves no stale subscriptions behind.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (_prev is not null)
        {
            _prev.Click -= OnPrev;
        }

        if (_next is not null)
        {
            _next.Click -= OnNext;
        }

        if (_header is not null)
        {
            _header.Click -= OnHeader;
        }

        _prev = GetTemplateChild(PartPrev) as ButtonBase;
        _next = GetTemplateChild(PartNext) as ButtonBase;
        _header = GetTemplateChild(PartHeader) as ButtonBase;

        if (_prev is not null)
        {
            _prev.Click += OnPrev;
        }

        if (_next is not null)
        {
            _next.Click += OnNext;
        }

        if (_header is not null)
        {
            _header.Click += OnHeader;
        }
    }

    private void OnPrev(object sender, RoutedEventArgs e) => Step(-1);
    private void OnNext(object sender, RoutedEventArgs e) => Step(+1);

    /// <summary>
    /// One step moves a month in Days view, a year in Months view and ten years in Years view. The
    /// DisplayDate callback then rebuilds.
    /// </summary>
    private void Step(int direction)
    {
        switch (View)
        {
            case CalendarView.Months:
                DisplayDate = DisplayDate.AddYears(direction);
                break;
            case CalendarView.Years:
                DisplayDate = DisplayDate.AddYears(direction * 10);
                break;
            default:
                DisplayDate = DisplayDate.AddMonths(direction);
                break;
        }
    }

    /// <summary>
    /// Zooms out one level: Days goes to Months, and Months or Years go to Years, where it stays.
    /// </summary>
    private void OnHeader(object sender, RoutedEventArgs e)
    {
        View = View == CalendarView.Days ? CalendarView.Months : CalendarView.Years;
    }

    /// <summary>
    /// Escape raises Cancelled in any view. Arrow and paging keys are handled only in the Days
    /// view; unhandled keys go to the base class.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Cancelled?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        if (View == CalendarView.Days && HandleDayKey(e.Key))
        {
            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Moves FocusedDate without regard to Minimum or Maximum. The range only gates Enter and
    /// Space, which still count as handled when the focused day is out of range.
    /// </summary>
    private bool HandleDayKey(Key key)
    {
        var d = FocusedDate.Date;
        switch (key)
        {
            case Key.Left: d = d.AddDays(-1); break;
            case Key.Right: d = d.AddDays(+1); break;
            case Key.Up: d = d.AddDays(-7); break;
            case Key.Down: d = d.AddDays(+7); break;
            // AddMonths clamps the day to the target month's length, so the 31st paging into a
            // 30-day month lands on the 30th.
            case Key.PageUp: d = d.AddMonths(-1); break;
            case Key.PageDown: d = d.AddMonths(+1); break;
            case Key.Home: d = new DateTime(d.Year, d.Month, 1); break;
            case Key.End: d = new DateTime(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month)); break;
            case Key.Enter:
            case Key.Space:
                if (InRange(d))
                {
                    Commit(d);
                }

                return true;
            default:
                return false;
        }

        // Setting FocusedDate rebuilds the grid. If the new day falls outside the displayed month,
        // DisplayDate follows it to that month's 1st.
        FocusedDate = d;
        if (d.Year != DisplayDate.Year || d.Month != DisplayDate.Month)
        {
            DisplayDate = new DateTime(d.Year, d.Month, 1);
        }

        return true;
    }

    #endregion

    /// <summary>
    /// Both bounds are inclusive and compared by date only, so a Maximum with a time of day still
    /// allows that whole day.
    /// </summary>
    private bool InRange(DateTime d)
    {
        if (Minimum.HasValue && d < Minimum.Value.Date)
        {
            return false;
        }

        return !Maximum.HasValue || d <= Maximum.Value.Date;
    }

    /// <summary>
    /// True when the span start..end intersects Minimum..Maximum, with a missing bound treated as
    /// open.
    /// </summary>
    private bool RangeOverlaps(DateTime start, DateTime end)
    {
        if (Minimum.HasValue && end < Minimum.Value.Date)
        {
            return false;
        }

        return !Maximum.HasValue || start <= Maximum.Value.Date;
    }

    /// <summary>
    /// Upper-cases only the first character, using the current culture; null or empty input is
    /// returned unchanged.
    /// </summary>
    private static string Capitalize(string s) =>
        string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], CultureInfo.CurrentCulture) + s.Substring(1);

    /// <summary>
    /// Drops trailing dots, keeps at most three characters and capitalises the result, so "abcd."
    /// becomes "Abc".
    /// </summary>
    private static string ShortDayName(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return s;
        }

        s = s.TrimEnd('.');
        if (s.Length > 3)
        {
            s = s.Substring(0, 3);
        }

        return Capitalize(s);
    }
}
