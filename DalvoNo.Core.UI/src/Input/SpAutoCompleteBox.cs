/*
 * Implements a WPF templated control where the user types text and gets matching items of
 * ItemsSource in a popup list. An item matches when its display text contains the typed text,
 * ignoring case. The chosen row becomes SelectedItem and SelectedValue. Each edit clears the
 * current selection and restarts a 100 ms debounce timer; its tick rebuilds FilteredItems and
 * opens or closes the drop-down. Keyboard, mouse, popup close and focus loss all end in
 * CommitSelection or ValidateOnCommit. The shared _suppress flag keeps the property callbacks and
 * the TextChanged handler from reacting to the control's own writes. Member paths are read through
 * compiled getters cached per item type and path. The read-only Show* and IsFloating flags are
 * recomputed by UpdateStateProperties so the template can bind to them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DalvoNo.Core.UI.Input;

/// <summary>
/// Every part is looked up with a cast that yields null on a missing or mistyped element, and each
/// use is null-checked, so the control still runs with any subset of these parts.
/// </summary>
[TemplatePart(Name = PartTextBox, Type = typeof(TextBox))]
[TemplatePart(Name = PartPopup, Type = typeof(Popup))]
[TemplatePart(Name = PartItemsControl, Type = typeof(ListBox))]
[TemplatePart(Name = PartClear, Type = typeof(ButtonBase))]
[TemplatePart(Name = PartRefresh, Type = typeof(ButtonBase))]
public class SpAutoCompleteBox : Control
{
    /// <summary>
    /// Names the template must give its elements; OnApplyTemplate finds the parts by these strings.
    /// </summary>
    private const string PartTextBox = "PART_TextBox";
    private const string PartPopup = "PART_Popup";
    private const string PartItemsControl = "PART_ItemsControl";
    private const string PartClear = "PART_Clear";
    private const string PartRefresh = "PART_Refresh";

    private TextBox? _textBox;
    private Popup? _popup;
    private ListBox? _itemsControl;
    private ButtonBase? _clearButton;
    private ButtonBase? _refreshButton;
    /// <summary>
    /// Command the refresh button runs. An explicit RefreshCommand wins over the static resolver.
    /// UpdateRefreshState caches the result here so a click does not call the resolver again.
    /// </summary>
    private ICommand? _effectiveRefresh;
    /// <summary>
    /// Re-entrancy guard set around the control's own writes to SelectedItem, SelectedValue and the
    /// text box text. While it is true, the two selection callbacks and the TextChanged handler
    /// return early, and RebuildFilteredItems leaves IsDropDownOpen alone. It is a plain bool, not
    /// a counter, so any inner finally resets it to false.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// Blocks SyncValidationState from re-entering while it writes HasError and ErrorMessage.
    /// </summary>
    private bool _syncingValidation;
    /// <summary>
    /// Set once UpdateAutomationName has written an automation name itself.
    /// </summary>
    private bool _autoNameApplied;
    /// <summary>
    /// One-shot timer: each edit stops and restarts it, so a burst of keystrokes less than 100 ms
    /// apart yields a single rebuild after the last one.
    /// </summary>
    private readonly DispatcherTimer _filterDebounce;
    /// <summary>
    /// Collection whose CollectionChanged is hooked, or null when none is. Loaded checks for null
    /// here to decide whether it must subscribe again.
    /// </summary>
    private INotifyCollectionChanged? _subscribedSource;

    /// <summary>
    /// A change rehooks collection notifications, empties the accessor cache, re-resolves
    /// SelectedValue against the new items and recomputes the refresh command.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(SpAutoCompleteBox),
            new PropertyMetadata(null, OnItemsSourceChanged));

    /// <summary>
    /// Dotted property path read from each item for its display text and for filtering. An empty
    /// path falls back to the item's ToString.
    /// </summary>
    public static readonly DependencyProperty DisplayMemberPathProperty =
        DependencyProperty.Register(nameof(DisplayMemberPath), typeof(string), typeof(SpAutoCompleteBox),
            new PropertyMetadata(string.Empty, OnDisplayMemberPathChanged));

    /// <summary>
    /// Path that gives SelectedValue from an item; empty means the item itself is the value. There
    /// is no change callback, so a new path is only applied at the next selection or resolve.
    /// </summary>
    public static readonly DependencyProperty ValueMemberPathProperty =
        DependencyProperty.Register(nameof(ValueMemberPath), typeof(string), typeof(SpAutoCompleteBox),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Two-way by default. An outside write is turned into SelectedItem and display text by
    /// scanning ItemsSource for an item whose value member equals it.
    /// </summary>
    public static readonly DependencyProperty SelectedValueProperty =
        DependencyProperty.Register(nameof(SelectedValue), typeof(object), typeof(SpAutoCompleteBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedValueChanged));

    /// <summary>
    /// Two-way by default. An outside write pushes the item's value member into SelectedValue and
    /// its display text into the text box. The item is not checked against ItemsSource.
    /// </summary>
    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(SpAutoCompleteBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedItemChanged));

    /// <summary>
    /// Two-way by default. Closing clears the list's highlighted row in OnIsDropDownOpenChanged.
    /// </summary>
    public static readonly DependencyProperty IsDropDownOpenProperty =
        DependencyProperty.Register(nameof(IsDropDownOpen), typeof(bool), typeof(SpAutoCompleteBox),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnIsDropDownOpenChanged));

    public static readonly DependencyProperty RefreshCommandProperty =
        DependencyProperty.Register(nameof(RefreshCommand), typeof(ICommand), typeof(SpAutoCompleteBox),
            new PropertyMetadata(null, (d, _) => ((SpAutoCompleteBox)d).UpdateRefreshState()));

    /// <summary>
    /// Static hook shared by every instance. It is consulted only when RefreshCommand is null and
    /// receives the current ItemsSource. It is read only when ItemsSource, RefreshCommand or
    /// IsReadOnly change or the template is applied, so assigning it later does not update existing
    /// controls.
    /// </summary>
    public static Func<IEnumerable?, ICommand?>? RefreshCommandResolver { get; set; }

    /// <summary>
    /// True only when an effective refresh command exists and the control is not read-only.
    /// </summary>
    private static readonly DependencyPropertyKey ShowRefreshKey =
        DependencyProperty.RegisterReadOnly(nameof(ShowRefresh), typeof(bool), typeof(SpAutoCompleteBox),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ShowRefreshProperty = ShowRefreshKey.DependencyProperty;

    /// <summary>
    /// Holds the current matches as a list, or null when there are none or filtering is off, never
    /// an empty list.
    /// </summary>
    private static readonly DependencyPropertyKey FilteredItemsKey =
        DependencyProperty.RegisterReadOnly(nameof(FilteredItems), typeof(IEnumerable), typeof(SpAutoCompleteBox),
            new PropertyMetadata(null));

    public static readonly DependencyProperty FilteredItemsProperty = FilteredItemsKey.DependencyProperty;

    public static readonly DependencyProperty MaxDropDownHeightProperty =
        DependencyProperty.Register(nameof(MaxDropDownHeight), typeof(double), typeof(SpAutoCompleteBox),
            new PropertyMetadata(220.0));

    /// <summary>
    /// When set, this takes precedence over DisplayMemberPath for the rows in the popup list.
    /// </summary>
    public static readonly DependencyProperty ItemTemplateProperty =
        DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(SpAutoCompleteBox),
            new PropertyMetadata(null, OnItemTemplateChanged));

    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(nameof(Header), typeof(object), typeof(SpAutoCompleteBox),
            new PropertyMetadata(null, (d, _) => ((SpAutoCompleteBox)d).OnHeaderChanged()));

    public static readonly DependencyProperty HeaderTemplateProperty =
        DependencyProperty.Register(nameof(HeaderTemplate), typeof(DataTemplate), typeof(SpAutoCompleteBox),
            new PropertyMetadata(null));

    /// <summary>
    /// True for a non-empty string Header or any non-null Header of another type.
    /// </summary>
    private static readonly DependencyPropertyKey ShowHeaderKey =
        DependencyProperty.RegisterReadOnly(nameof(ShowHeader), typeof(bool), typeof(SpAutoCompleteBox),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ShowHeaderProperty = ShowHeaderKey.DependencyProperty;

    public static readonly DependencyProperty FloatingLabelProperty =
        DependencyProperty.Register(nameof(FloatingLabel), typeof(string), typeof(SpAutoCompleteBox),
            new PropertyMetadata(string.Empty, (d, _) => ((SpAutoCompleteBox)d).OnFloatingLabelChanged()));

    private static readonly DependencyPropertyKey ShowFloatingLabelKey =
        DependencyProperty.RegisterReadOnly(nameof(ShowFloatingLabel), typeof(bool), typeof(SpAutoCompleteBox),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ShowFloatingLabelProperty = ShowFloatingLabelKey.DependencyProperty;

    /// <summary>
    /// True when a floating label exists and the control has keyboard focus or the text box holds
    /// text.
    /// </summary>
    private static readonly DependencyPropertyKey IsFloatingKey =
        DependencyProperty.RegisterReadOnly(nameof(IsFloating), typeof(bool), typeof(SpAutoCompleteBox),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsFloatingProperty = IsFloatingKey.DependencyProperty;

    /// <summary>
    /// Besides the placeholder flag, a change can supply the automation name when neither Header
    /// nor FloatingLabel does.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(SpAutoCompleteBox),
            new PropertyMetadata(string.Empty, (d, _) =>
            {
                var b = (SpAutoCompleteBox)d;
                b.UpdateStateProperties();
                b.UpdateAutomationName();
            }));

    public static readonly DependencyProperty PlaceholderPaddingProperty =
        DependencyProperty.Register(nameof(PlaceholderPadding), typeof(Thickness?), typeof(SpAutoCompleteBox),
            new PropertyMetadata(null));

    /// <summary>
    /// Stays false whenever a floating label is set, even with empty text and no focus.
    /// </summary>
    private static readonly DependencyPropertyKey ShowPlaceholderKey =
        DependencyProperty.RegisterReadOnly(nameof(ShowPlaceholder), typeof(bool), typeof(SpAutoCompleteBox),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ShowPlaceholderProperty = ShowPlaceholderKey.DependencyProperty;

    public static readonly DependencyProperty HelperTextProperty =
        DependencyProperty.Register(nameof(HelperText), typeof(string), typeof(SpAutoCompleteBox),
            new PropertyMetadata(string.Empty, (d, _) => ((SpAutoCompleteBox)d).UpdateStateProperties()));

    public static readonly DependencyProperty ShowHelperTextProperty =
        DependencyProperty.Register(nameof(ShowHelperText), typeof(bool), typeof(SpAutoCompleteBox),
            new PropertyMetadata(false, (d, _) => ((SpAutoCompleteBox)d).UpdateStateProperties()));

    public static readonly DependencyProperty HelperTextVisibilityProperty =
        DependencyProperty.Register(nameof(HelperTextVisibility), typeof(Visibility), typeof(SpAutoCompleteBox),
            new PropertyMetadata(Visibility.Visible));

    public static readonly DependencyProperty ContainerTypeProperty =
        DependencyProperty.Register(nameof(ContainerType), typeof(InputContainerType), typeof(SpAutoCompleteBox),
            new PropertyMetadata(InputContainerType.Outlined));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(SpAutoCompleteBox),
            new PropertyMetadata(new CornerRadius(8)));

    /// <summary>
    /// Mirrored onto the inner text box. Read-only also hides the clear and refresh buttons, and
    /// blocks the toggle command and the text box key handling.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(SpAutoCompleteBox),
            new PropertyMetadata(false, (d, _) =>
            {
                var b = (SpAutoCompleteBox)d;
                if (b._textBox != null) b._textBox.IsReadOnly = b.IsReadOnly;
                b.UpdateStateProperties();
                b.UpdateRefreshState();
            }));

    public static readonly DependencyProperty MoveFocusOnEnterProperty =
        DependencyProperty.Register(nameof(MoveFocusOnEnter), typeof(bool), typeof(SpAutoCompleteBox),
            new PropertyMetadata(true));

    /// <summary>
    /// A default value is shared by every instance, so each default brush is frozen by Frozen.
    /// </summary>
    public static readonly DependencyProperty FocusBorderBrushProperty =
        DependencyProperty.Register(nameof(FocusBorderBrush), typeof(Brush), typeof(SpAutoCompleteBox),
            new PropertyMetadata(Frozen("#1E54B7")));

    public static readonly DependencyProperty HoverBorderBrushProperty =
        DependencyProperty.Register(nameof(HoverBorderBrush), typeof(Brush), typeof(SpAutoCompleteBox),
            new PropertyMetadata(Frozen("#A0BFF8")));

    public static readonly DependencyProperty ErrorBrushProperty =
        DependencyProperty.Register(nameof(ErrorBrush), typeof(Brush), typeof(SpAutoCompleteBox),
            new PropertyMetadata(Frozen("#DC2626")));

    public static readonly DependencyProperty DisabledBackgroundProperty =
        DependencyProperty.Register(nameof(DisabledBackground), typeof(Brush), typeof(SpAutoCompleteBox),
            new PropertyMetadata(Frozen("#F3F4F6")));

    public static readonly DependencyProperty PlaceholderForegroundProperty =
        DependencyProperty.Register(nameof(PlaceholderForeground), typeof(Brush), typeof(SpAutoCompleteBox),
            new PropertyMetadata(Frozen("#9AA3AF")));

    public static readonly DependencyProperty FilledBackgroundProperty =
        DependencyProperty.Register(nameof(FilledBackground), typeof(Brush), typeof(SpAutoCompleteBox),
            new PropertyMetadata(Frozen("#F1F3F5")));

    /// <summary>
    /// Two-way by default. With SyncErrorFromValidation on, SyncValidationState overwrites it from
    /// the control's validation state.
    /// </summary>
    public static readonly DependencyProperty HasErrorProperty =
        DependencyProperty.Register(nameof(HasError), typeof(bool), typeof(SpAutoCompleteBox),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((SpAutoCompleteBox)d).UpdateStateProperties()));

    public static readonly DependencyProperty ErrorMessageProperty =
        DependencyProperty.Register(nameof(ErrorMessage), typeof(string), typeof(SpAutoCompleteBox),
            new PropertyMetadata(string.Empty, (d, _) => ((SpAutoCompleteBox)d).UpdateStateProperties()));

    /// <summary>
    /// When true (the default), HasError and ErrorMessage follow WPF validation on this control,
    /// and turning it on re-syncs at once. When false, the last synced values stay until set by
    /// hand.
    /// </summary>
    public static readonly DependencyProperty SyncErrorFromValidationProperty =
        DependencyProperty.Register(nameof(SyncErrorFromValidation), typeof(bool), typeof(SpAutoCompleteBox),
            new PropertyMetadata(true, (d, _) => ((SpAutoCompleteBox)d).SyncValidationState()));

    private static readonly DependencyPropertyKey ShowClearKey =
        DependencyProperty.RegisterReadOnly(nameof(ShowClear), typeof(bool), typeof(SpAutoCompleteBox),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ShowClearProperty = ShowClearKey.DependencyProperty;

    /// <summary>
    /// Needs both HasError and a non-empty ErrorMessage; an error without a message is not shown.
    /// </summary>
    private static readonly DependencyPropertyKey ShowErrorKey =
        DependencyProperty.RegisterReadOnly(nameof(ShowError), typeof(bool), typeof(SpAutoCompleteBox),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ShowErrorProperty = ShowErrorKey.DependencyProperty;

    /// <summary>
    /// Suppressed while an error is shown, so helper text and error never appear together.
    /// </summary>
    private static readonly DependencyPropertyKey ShowHelperKey =
        DependencyProperty.RegisterReadOnly(nameof(ShowHelper), typeof(bool), typeof(SpAutoCompleteBox),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ShowHelperProperty = ShowHelperKey.DependencyProperty;

    static SpAutoCompleteBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SpAutoCompleteBox),
            new FrameworkPropertyMetadata(typeof(SpAutoCompleteBox)));
    }

    /// <summary>
    /// Keyed by runtime item type and path, so a source mixing item types gets one getter per type.
    /// Including the path in the key keeps entries valid across DisplayMemberPath changes; only an
    /// ItemsSource change empties it.
    /// </summary>
    private readonly Dictionary<(Type type, string path), Func<object, object?>> _accessorCache = new();

    public SpAutoCompleteBox()
    {
        _filterDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        // Stopping first makes the timer fire once per burst of edits instead of every 100 ms.
        _filterDebounce.Tick += (_, _) =>
        {
            _filterDebounce.Stop();
            RebuildFilteredItems();
        };
        // Open or close from the template. Execution is allowed only while the control is enabled
        // and not read-only.
        ToggleDropDownCommand = new UiCommand(_ => ToggleDropDown(), _ => IsEnabled && !IsReadOnly);
        // Validation.Error is raised only for bindings that notify on validation errors;
        // OnPropertyChanged also watches Validation.HasError for the other cases.
        Validation.AddErrorHandler(this, OnValidationError);
        // Stops pending filtering and releases the source subscription so an unloaded control does
        // not react to collection changes; Loaded (a tab shown again) subscribes again and
        // re-resolves the selection against what the source received meanwhile.
        Unloaded += (_, _) =>
        {
            _filterDebounce.Stop();
            UnsubscribeSource();
        };
        // Subscribes again only after an Unloaded dropped a notifying source. On the first load
        // the ItemsSource callback has already subscribed, so this is skipped. Passing null as old
        // source also empties the accessor cache and re-resolves the selection.
        Loaded += (_, _) => { if (_subscribedSource == null && ItemsSource is INotifyCollectionChanged) HandleItemsSourceChanged(null, ItemsSource); };
    }

    public ICommand ToggleDropDownCommand { get; }

    /// <summary>
    /// Opening cancels any pending debounce and filters at once with every item shown when the text
    /// is empty. The popup opens only if at least one item results.
    /// </summary>
    private void ToggleDropDown()
    {
        if (IsReadOnly || !IsEnabled) return;
        if (IsDropDownOpen)
        {
            SetCurrentValue(IsDropDownOpenProperty, false);
            return;
        }

        _textBox?.Focus();
        _filterDebounce.Stop();
        RebuildFilteredItems(showAllWhenTextEmpty: true);
    }

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public string DisplayMemberPath
    {
        get => (string?)GetValue(DisplayMemberPathProperty) ?? string.Empty;
        set => SetValue(DisplayMemberPathProperty, value);
    }

    public string ValueMemberPath
    {
        get => (string?)GetValue(ValueMemberPathProperty) ?? string.Empty;
        set => SetValue(ValueMemberPathProperty, value);
    }

    public object? SelectedValue
    {
        get => GetValue(SelectedValueProperty);
        set => SetValue(SelectedValueProperty, value);
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public bool IsDropDownOpen
    {
        get => (bool)GetValue(IsDropDownOpenProperty);
        set => SetValue(IsDropDownOpenProperty, value);
    }

    public IEnumerable? FilteredItems => (IEnumerable?)GetValue(FilteredItemsProperty);

    public ICommand? RefreshCommand
    {
        get => (ICommand?)GetValue(RefreshCommandProperty);
        set => SetValue(RefreshCommandProperty, value);
    }

    public bool ShowRefresh => (bool)GetValue(ShowRefreshProperty);

    private void UpdateRefreshState()
    {
        var explicitCommand = RefreshCommand;
        // The resolver is invoked only when no explicit command is set.
        var fromResolver = explicitCommand == null ? RefreshCommandResolver?.Invoke(ItemsSource) : null;
        var effective = explicitCommand ?? fromResolver;
        _effectiveRefresh = effective;
        SetValue(ShowRefreshKey, effective != null && !IsReadOnly);
    }

    /// <summary>
    /// Runs the cached effective command with a null parameter, and only when CanExecute returns
    /// true.
    /// </summary>
    private void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        var cmd = _effectiveRefresh;
        if (cmd?.CanExecute(null) == true)
            cmd.Execute(null);
    }

    public double MaxDropDownHeight
    {
        get => (double)GetValue(MaxDropDownHeightProperty);
        set => SetValue(MaxDropDownHeightProperty, value);
    }

    public DataTemplate? ItemTemplate
    {
        get => (DataTemplate?)GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public DataTemplate? HeaderTemplate
    {
        get => (DataTemplate?)GetValue(HeaderTemplateProperty);
        set => SetValue(HeaderTemplateProperty, value);
    }

    public bool ShowHeader => (bool)GetValue(ShowHeaderProperty);

    public string FloatingLabel
    {
        get => (string?)GetValue(FloatingLabelProperty) ?? string.Empty;
        set => SetValue(FloatingLabelProperty, value);
    }

    public bool ShowFloatingLabel => (bool)GetValue(ShowFloatingLabelProperty);

    public bool IsFloating => (bool)GetValue(IsFloatingProperty);

    public string Placeholder
    {
        get => (string?)GetValue(PlaceholderProperty) ?? string.Empty;
        set => SetValue(PlaceholderProperty, value);
    }

    public Thickness? PlaceholderPadding
    {
        get => (Thickness?)GetValue(PlaceholderPaddingProperty);
        set => SetValue(PlaceholderPaddingProperty, value);
    }

    public bool ShowPlaceholder => (bool)GetValue(ShowPlaceholderProperty);

    public string HelperText
    {
        get => (string?)GetValue(HelperTextProperty) ?? string.Empty;
        set => SetValue(HelperTextProperty, value);
    }

    public bool ShowHelperText
    {
        get => (bool)GetValue(ShowHelperTextProperty);
        set => SetValue(ShowHelperTextProperty, value);
    }

    public Visibility HelperTextVisibility
    {
        get => (Visibility)GetValue(HelperTextVisibilityProperty);
        set => SetValue(HelperTextVisibilityProperty, value);
    }

    public InputContainerType ContainerType
    {
        get => (InputContainerType)GetValue(ContainerTypeProperty);
        set => SetValue(ContainerTypeProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    public bool MoveFocusOnEnter
    {
        get => (bool)GetValue(MoveFocusOnEnterProperty);
        set => SetValue(MoveFocusOnEnterProperty, value);
    }

    public Brush FocusBorderBrush
    {
        get => (Brush)GetValue(FocusBorderBrushProperty);
        set => SetValue(FocusBorderBrushProperty, value);
    }

    public Brush HoverBorderBrush
    {
        get => (Brush)GetValue(HoverBorderBrushProperty);
        set => SetValue(HoverBorderBrushProperty, value);
    }

    public Brush ErrorBrush
    {
        get => (Brush)GetValue(ErrorBrushProperty);
        set => SetValue(ErrorBrushProperty, value);
    }

    public Brush DisabledBackground
    {
        get => (Brush)GetValue(DisabledBackgroundProperty);
        set => SetValue(DisabledBackgroundProperty, value);
    }

    public Brush PlaceholderForeground
    {
        get => (Brush)GetValue(PlaceholderForegroundProperty);
        set => SetValue(PlaceholderForegroundProperty, value);
    }

    public Brush FilledBackground
    {
        get => (Brush)GetValue(FilledBackgroundProperty);
        set => SetValue(FilledBackgroundProperty, value);
    }

    public bool HasError
    {
        get => (bool)GetValue(HasErrorProperty);
        set => SetValue(HasErrorProperty, value);
    }

    public string ErrorMessage
    {
        get => (string?)GetValue(ErrorMessageProperty) ?? string.Empty;
        set => SetValue(ErrorMessageProperty, value);
    }

    public bool SyncErrorFromValidation
    {
        get => (bool)GetValue(SyncErrorFromValidationProperty);
        set => SetValue(SyncErrorFromValidationProperty, value);
    }

    public bool ShowClear => (bool)GetValue(ShowClearProperty);

    public bool ShowError => (bool)GetValue(ShowErrorProperty);

    public bool ShowHelper => (bool)GetValue(ShowHelperProperty);

    /// <summary>
    /// Handlers are detached from the previous parts first, so re-templating neither leaves events
    /// on old elements nor subscribes twice to the same element.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        if (_textBox != null)
        {
            _textBox.TextChanged -= OnPartTextBoxTextChanged;
            _textBox.PreviewKeyDown -= OnPartTextBoxPreviewKeyDown;
            _textBox.LostKeyboardFocus -= OnPartTextBoxLostFocus;
            _textBox.GotKeyboardFocus -= OnPartTextBoxGotFocus;
        }

        if (_itemsControl != null)
        {
            _itemsControl.SelectionChanged -= OnItemsControlSelectionChanged;
            _itemsControl.PreviewKeyDown -= OnItemsControlPreviewKeyDown;
            _itemsControl.PreviewMouseLeftButtonUp -= OnItemsControlMouseUp;
        }

        if (_popup != null)
            _popup.Closed -= OnPopupClosed;

        if (_clearButton != null)
            _clearButton.Click -= OnClearClick;

        if (_refreshButton != null)
            _refreshButton.Click -= OnRefreshClick;

        _textBox = GetTemplateChild(PartTextBox) as TextBox;
        _popup = GetTemplateChild(PartPopup) as Popup;
        _itemsControl = GetTemplateChild(PartItemsControl) as ListBox;
        _clearButton = GetTemplateChild(PartClear) as ButtonBase;
        _refreshButton = GetTemplateChild(PartRefresh) as ButtonBase;

        if (_textBox != null)
        {
            _textBox.TextChanged += OnPartTextBoxTextChanged;
            _textBox.PreviewKeyDown += OnPartTextBoxPreviewKeyDown;
            _textBox.LostKeyboardFocus += OnPartTextBoxLostFocus;
            _textBox.GotKeyboardFocus += OnPartTextBoxGotFocus;
            // The IsReadOnly callback cannot reach a text box that did not exist yet, so the value
            // is copied here.
            _textBox.IsReadOnly = IsReadOnly;
        }

        if (_itemsControl != null)
        {
            _itemsControl.SelectionChanged += OnItemsControlSelectionChanged;
            _itemsControl.PreviewKeyDown += OnItemsControlPreviewKeyDown;
            _itemsControl.PreviewMouseLeftButtonUp += OnItemsControlMouseUp;
            ApplyItemsControlTemplate();
        }

        if (_popup != null)
            _popup.Closed += OnPopupClosed;

        if (_clearButton != null)
            _clearButton.Click += OnClearClick;

        if (_refreshButton != null)
            _refreshButton.Click += OnRefreshClick;

        // A SelectedValue set before the template existed could not show its text, since
        // SetDisplayText does nothing without a text box. This resolve fills it in, and the calls
        // after it bring validation, state flags and refresh in line.
        ResolveSelectionFromValue(SelectedValue);
        SyncValidationState();
        UpdateStateProperties();
        UpdateRefreshState();
    }

    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((SpAutoCompleteBox)d).HandleItemsSourceChanged(e.OldValue as IEnumerable, e.NewValue as IEnumerable);

    /// <summary>
    /// Always unhooks first, so at most one collection is subscribed at a time. A source that does
    /// not raise collection notifications is simply not watched.
    /// </summary>
    private void HandleItemsSourceChanged(IEnumerable? oldSource, IEnumerable? newSource)
    {
        UnsubscribeSource();
        if (newSource is INotifyCollectionChanged incc)
        {
            _subscribedSource = incc;
            _subscribedSource.CollectionChanged += OnSourceCollectionChanged;
        }

        // Item types may differ in the new source, so getters built for the old one are dropped.
        _accessorCache.Clear();
        ResolveSelectionFromValue(SelectedValue);
        UpdateRefreshState();
    }

    private void UnsubscribeSource()
    {
        if (_subscribedSource == null) return;
        _subscribedSource.CollectionChanged -= OnSourceCollectionChanged;
        _subscribedSource = null;
    }

    /// <summary>
    /// An open list is refiltered immediately without the debounce. The re-resolve lets an item
    /// added after SelectedValue was set become selected. When nothing matches, the current
    /// SelectedItem and text stay as they are.
    /// </summary>
    private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (IsDropDownOpen) RebuildFilteredItems();
        ResolveSelectionFromValue(SelectedValue);
    }

    /// <summary>
    /// Case-insensitive substring match on display text. For example, items Lima, Callao and Cusco
    /// with text "LL" yield only Callao. Empty text yields all three when showAllWhenTextEmpty is
    /// true; otherwise it clears FilteredItems and closes the popup.
    /// </summary>
    private void RebuildFilteredItems(bool showAllWhenTextEmpty = false)
    {
        var source = ItemsSource;
        var text = _textBox?.Text ?? string.Empty;

        if (source is null || (text.Length == 0 && !showAllWhenTextEmpty))
        {
            SetValue(FilteredItemsKey, null);
            SetCurrentValue(IsDropDownOpenProperty, false);
            return;
        }

        var list = new List<object>();
        foreach (var item in source)
        {
            if (text.Length == 0 || GetDisplayText(item).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                list.Add(item);
        }

        SetValue(FilteredItemsKey, list.Count > 0 ? (IEnumerable)list : null);
        // Opens when there are matches and closes when there are none, unless a guarded write is
        // in progress.
        if (!_suppress) SetCurrentValue(IsDropDownOpenProperty, list.Count > 0);
    }

    /// <summary>
    /// Returns the first match or null. Enter uses it when no row is highlighted.
    /// </summary>
    private object? FirstFilteredItem()
    {
        var list = FilteredItems;
        if (list is null) return null;
        foreach (var item in list) return item;
        return null;
    }

    private static void OnSelectedValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var b = (SpAutoCompleteBox)d;
        if (b._suppress) return;
        b.ResolveSelectionFromValue(e.NewValue);
    }

    /// <summary>
    /// The value is written under the guard so OnSelectedValueChanged does not scan ItemsSource
    /// back to an item. The text update comes after the guard because SetDisplayText sets the guard
    /// itself.
    /// </summary>
    private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var b = (SpAutoCompleteBox)d;
        if (b._suppress) return;
        var item = e.NewValue;
        b._suppress = true;
        try { b.SetCurrentValue(SelectedValueProperty, item != null ? b.GetValueMember(item) : null); }
        finally { b._suppress = false; }
        b.SetDisplayText(item != null ? b.GetDisplayText(item) : string.Empty);
        b.UpdateStateProperties();
    }

    /// <summary>
    /// Scans ItemsSource and takes the first item whose value member Equals the value. Boxed values
    /// compare by value, so boxed int 5 matches int 5 but not long 5.
    /// </summary>
    private void ResolveSelectionFromValue(object? value)
    {
        // Frente a ObservableObject sin set explícito, el binding puede dejar el valor
        // "vacío" en su tipo (cadena vacía, Guid.Empty) en vez de null; tratarlos igual.
        if (IsNoSelection(value))
        {
            _suppress = true;
            try { SetCurrentValue(SelectedItemProperty, null); }
            finally { _suppress = false; }
            SetDisplayText(string.Empty);
            UpdateStateProperties();
            return;
        }

        var source = ItemsSource;
        // Without a source, the current SelectedItem and text are left as they are.
        if (source is null) { UpdateStateProperties(); return; }
        foreach (var item in source)
        {
            var memberVal = GetValueMember(item);
            if (memberVal != null && memberVal.Equals(value))
            {
                _suppress = true;
                try { SetCurrentValue(SelectedItemProperty, item); }
                finally { _suppress = false; }
                SetDisplayText(GetDisplayText(item));
                UpdateStateProperties();
                return;
            }
        }

        UpdateStateProperties();
    }

    /// <summary>
    /// Counts null, an empty string and the default of any value type as no selection. Examples are
    /// 0 for int, false for bool and Guid.Empty. An item whose value member is such a default
    /// therefore cannot be selected through SelectedValue.
    /// </summary>
    private static bool IsNoSelection(object? value)
    {
        if (value is null) return true;
        if (value is string s) return s.Length == 0;
        var t = value.GetType();
        return t.IsValueType && value.Equals(Activator.CreateInstance(t));
    }

    /// <summary>
    /// Common end point of Enter, mouse click and exact-text match. Both selection properties are
    /// written under the guard so neither callback reacts, then the text is set and the popup
    /// closed.
    /// </summary>
    private void CommitSelection(object item)
    {
        if (item is null) return;
        _suppress = true;
        try
        {
            SetCurrentValue(SelectedItemProperty, item);
            SetCurrentValue(SelectedValueProperty, GetValueMember(item));
        }
        finally { _suppress = false; }
        SetDisplayText(GetDisplayText(item));
        SetCurrentValue(IsDropDownOpenProperty, false);
        UpdateStateProperties();
    }

    private string GetDisplayText(object item)
    {
        if (item is null) return string.Empty;
        var path = DisplayMemberPath;
        // With no path, the item's ToString is the display text, and a null result becomes empty.
        if (string.IsNullOrEmpty(path)) return item.ToString() ?? string.Empty;
        return GetAccessor(item.GetType(), path)(item)?.ToString() ?? string.Empty;
    }

    private object? GetValueMember(object item)
    {
        if (item is null) return null;
        var path = ValueMemberPath;
        if (string.IsNullOrEmpty(path)) return item;
        return GetAccessor(item.GetType(), path)(item);
    }

    /// <summary>
    /// Guarded so writing the text does not count as a user edit, which would clear the selection
    /// and restart filtering.
    /// </summary>
    private void SetDisplayText(string text)
    {
        if (_textBox is null) return;
        _suppress = true;
        try { _textBox.Text = text; }
        finally { _suppress = false; }
    }

    private Func<object, object?> GetAccessor(Type itemType, string path)
    {
        var key = (itemType, path);
        if (!_accessorCache.TryGetValue(key, out var fn))
        {
            fn = BuildGetter(itemType, path);
            _accessorCache[key] = fn;
        }
        return fn;
    }

    /// <summary>
    /// Compiles a getter that walks the dotted path. For example, "Customer.Name" on type Order
    /// becomes o =&gt; (object)((Order)o).Customer.Name. Matching uses public instance properties
    /// and ignores case. A segment not found makes the getter always return null, and that getter
    /// is cached like any other. Value-type results are boxed by the final conversion.
    /// </summary>
    private static Func<object, object?> BuildGetter(Type type, string path)
    {
        var param = Expression.Parameter(typeof(object), "o");
        Expression body = Expression.Convert(param, type);
        var currentType = type;

        foreach (var segment in path.Split('.'))
        {
            var prop = currentType.GetProperty(segment, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop == null) return _ => null;
            body = Expression.Property(body, prop);
            currentType = prop.PropertyType;
        }

        body = Expression.Convert(body, typeof(object));
        return Expression.Lambda<Func<object, object?>>(body, param).Compile();
    }

    private static void OnDisplayMemberPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((SpAutoCompleteBox)d).ApplyItemsControlTemplate();

    private static void OnItemTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((SpAutoCompleteBox)d).ApplyItemsControlTemplate();

    /// <summary>
    /// A ListBox rejects having both ItemTemplate and DisplayMemberPath, so whichever is not used
    /// is cleared. An empty path is mapped to null.
    /// </summary>
    private void ApplyItemsControlTemplate()
    {
        if (_itemsControl == null) return;
        var template = ItemTemplate;
        if (template != null)
        {
            _itemsControl.ItemTemplate = template;
            _itemsControl.DisplayMemberPath = null;
        }
        else
        {
            _itemsControl.ItemTemplate = null;
            _itemsControl.DisplayMemberPath = string.IsNullOrEmpty(DisplayMemberPath) ? null : DisplayMemberPath;
        }
    }

    /// <summary>
    /// Closing clears the highlight, so the next Down starts at the first row and the next Up at
    /// the last.
    /// </summary>
    private static void OnIsDropDownOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var b = (SpAutoCompleteBox)d;
        var open = (bool)e.NewValue;
        if (open) return;
        if (b._itemsControl != null) b._itemsControl.SelectedIndex = -1;
    }

    /// <summary>
    /// Validates only when focus has left the control entirely. When focus is still inside, as
    /// after Escape, the typed text stays for further editing.
    /// </summary>
    private void OnPopupClosed(object? sender, EventArgs e)
    {
        if (!IsKeyboardFocusWithin)
            ValidateOnCommit();
    }

    /// <summary>
    /// Preview handling catches the navigation keys before the TextBox consumes them. Unhandled
    /// keys reach the TextBox as usual.
    /// </summary>
    private void OnPartTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (IsReadOnly) return;
        switch (e.Key)
        {

            // Opens the list, showing every item if the text is empty, then highlights the first
            // row. If nothing matches, the list stays closed and MoveHighlight does nothing.
            case Key.Down:
                e.Handled = true;
                if (!IsDropDownOpen)
                {
                    _filterDebounce.Stop();
                    RebuildFilteredItems(showAllWhenTextEmpty: true);
                }
                MoveHighlight(1);
                break;

            // With the list closed, Up and Escape are left to the TextBox.
            case Key.Up:
                if (!IsDropDownOpen) break;
                MoveHighlight(-1);
                e.Handled = true;
                break;

            case Key.Escape:
                if (!IsDropDownOpen) break;
                SetCurrentValue(IsDropDownOpenProperty, false);
                e.Handled = true;
                break;

            // Commits the highlighted row or, failing that, the first match. For example, typing
            // "cus" with Cusco as the only match commits Cusco. With no target the key is not
            // handled.
            case Key.Enter:
                if (IsDropDownOpen)
                {
                    var target = _itemsControl?.SelectedItem ?? FirstFilteredItem();
                    if (target != null)
                    {
                        CommitSelection(target);
                        if (MoveFocusOnEnter)
                            (_textBox ?? (UIElement)this).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                        e.Handled = true;
                    }
                }
                else
                {
                    // Popup cerrado: igual commiteamos el match exacto de lo tipeado; si
                    // no calza, ValidateOnCommit limpia lo suelto.
                    ValidateOnCommit();
                    if (MoveFocusOnEnter)
                        (_textBox ?? (UIElement)this).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    e.Handled = true;
                }
                break;
        }
    }

    /// <summary>
    /// Clamps at the ends instead of wrapping. With 3 rows and no highlight, +1 gives row 0 and -1
    /// gives row 2. From row 2, +1 stays at 2.
    /// </summary>
    private void MoveHighlight(int delta)
    {
        if (!IsDropDownOpen || _itemsControl is null) return;
        int count = _itemsControl.Items.Count;
        if (count == 0) return;
        int idx = _itemsControl.SelectedIndex;
        idx = idx < 0 ? (delta > 0 ? 0 : count - 1) : Math.Max(0, Math.Min(count - 1, idx + delta));
        _itemsControl.SelectedIndex = idx;
        _itemsControl.ScrollIntoView(_itemsControl.Items[idx]);
    }

    /// <summary>
    /// Handles keys that arrive while the list itself has focus.
    /// </summary>
    private void OnItemsControlPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                if (_itemsControl?.SelectedItem != null)
                {
                    CommitSelection(_itemsControl.SelectedItem);
                    if (MoveFocusOnEnter)
                        (_textBox ?? (UIElement)this).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    else
                        _textBox?.Focus();
                    e.Handled = true;
                }
                break;

            case Key.Escape:
                SetCurrentValue(IsDropDownOpenProperty, false);
                _textBox?.Focus();
                e.Handled = true;
                break;

            // Any key other than the navigation keys listed sends focus back to the text box.
            default:
                if (e.Key != Key.Up && e.Key != Key.Down &&
                    e.Key != Key.Left && e.Key != Key.Right &&
                    e.Key != Key.Tab && e.Key != Key.Home && e.Key != Key.End)
                    _textBox?.Focus();
                break;
        }
    }

    private void OnPartTextBoxGotFocus(object sender, RoutedEventArgs e)
    {
        UpdateStateProperties();
    }

    /// <summary>
    /// A focus move into the popup's content, such as pressing a row, is ignored. Validating then
    /// would clear unmatched text before the click could commit.
    /// </summary>
    private void OnPartTextBoxLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_popup != null && _popup.IsOpen)
        {
            if (e.NewFocus is Visual v && _popup.Child?.IsAncestorOf(v) == true)
                return;
        }
        ValidateOnCommit();
    }

    /// <summary>
    /// Does nothing once an item is selected. Blank text clears both selection properties.
    /// Otherwise the first item whose display text equals the text, ignoring case, is committed:
    /// "lima" commits Lima, while "Lim" matches nothing and is cleared.
    /// </summary>
    private void ValidateOnCommit()
    {
        if (SelectedItem is not null) return;
        var text = _textBox?.Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            _suppress = true;
            try
            {
                SetCurrentValue(SelectedValueProperty, null);
                SetCurrentValue(SelectedItemProperty, null);
            }
            finally { _suppress = false; }
            SetDisplayText(string.Empty);
            UpdateStateProperties();
            return;
        }

        var source = ItemsSource;
        if (source != null)
        {
            foreach (var item in source)
            {
                if (string.Equals(GetDisplayText(item), text, StringComparison.OrdinalIgnoreCase))
                {
                    CommitSelection(item);
                    return;
                }
            }
        }

        // Texto sin coincidencia: dejar el control libre y sin selección.
        SetDisplayText(string.Empty);
        _suppress = true;
        try
        {
            SetCurrentValue(SelectedItemProperty, null);
            SetCurrentValue(SelectedValueProperty, null);
        }
        finally { _suppress = false; }
        SetCurrentValue(IsDropDownOpenProperty, false);
        UpdateStateProperties();
    }

    // --- TextBox interno ---
    private void OnPartTextBoxTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppress) return;
        _suppress = true;
        try
        {
            SetCurrentValue(SelectedItemProperty, null);
            SetCurrentValue(SelectedValueProperty, null);
        }
        finally { _suppress = false; }

        _filterDebounce.Stop();
        _filterDebounce.Start();
        UpdateStateProperties();
    }

    /// <summary>
    /// Empties FilteredItems directly, since no debounce follows this clear, then returns focus to
    /// the text box.
    /// </summary>
    private void OnClearClick(object sender, RoutedEventArgs e)
    {
        SetDisplayText(string.Empty);
        _suppress = true;
        try
        {
            SetCurrentValue(SelectedItemProperty, null);
            SetCurrentValue(SelectedValueProperty, null);
        }
        finally { _suppress = false; }
        SetCurrentValue(IsDropDownOpenProperty, false);
        SetValue(FilteredItemsKey, null);
        UpdateStateProperties();
        _textBox?.Focus();
    }

    // --- ItemsControl (inline dentro del Popup) ---
    private void OnItemsControlSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0)
            _itemsControl?.ScrollIntoView(e.AddedItems[0]);
    }

    /// <summary>
    /// Resolves the clicked row from the element under the mouse. A release outside any row commits
    /// nothing. ItemFromContainer can return UnsetValue for a container it does not own, which is
    /// why that value is excluded.
    /// </summary>
    private void OnItemsControlMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_itemsControl is null) return;
        var clickedContainer = ItemsControl.ContainerFromElement(_itemsControl, e.OriginalSource as DependencyObject) as ListBoxItem;
        var target = clickedContainer != null
            ? _itemsControl.ItemContainerGenerator.ItemFromContainer(clickedContainer)
            : null;
        if (target != null && target != DependencyProperty.UnsetValue)
        {
            CommitSelection(target);
            _textBox?.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Derives the read-only flags from the text, focus, labels and error state. For example, with
    /// a FloatingLabel, empty text and no focus, IsFloating and ShowPlaceholder are both false.
    /// </summary>
    private void UpdateStateProperties()
    {
        var hasFloating = ShowFloatingLabel;
        var focus = IsKeyboardFocusWithin;
        var empty = string.IsNullOrEmpty(_textBox?.Text);

        SetValue(ShowPlaceholderKey, empty && !focus && !hasFloating && !string.IsNullOrEmpty(Placeholder));
        SetValue(ShowClearKey, IsEnabled && !IsReadOnly && !empty);
        SetValue(IsFloatingKey, hasFloating && (focus || !empty));

        var hasError = HasError && !string.IsNullOrEmpty(ErrorMessage);
        SetValue(ShowErrorKey, hasError);
        SetValue(ShowHelperKey, ShowHelperText && !hasError && !string.IsNullOrEmpty(HelperText));
    }

    /// <summary>
    /// Focus entering or leaving anywhere inside the control changes the placeholder and
    /// floating-label flags.
    /// </summary>
    protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnIsKeyboardFocusWithinChanged(e);
        UpdateStateProperties();
    }

    private void OnHeaderChanged()
    {
        SetValue(ShowHeaderKey, Header is string s ? !string.IsNullOrEmpty(s) : Header != null);
        UpdateAutomationName();
    }

    private void OnFloatingLabelChanged()
    {
        SetValue(ShowFloatingLabelKey, !string.IsNullOrEmpty(FloatingLabel));
        UpdateStateProperties();
        UpdateAutomationName();
    }

    /// <summary>
    /// Fills AutomationProperties.Name only while it is empty. The first choice is a string Header,
    /// then FloatingLabel, then Placeholder. Once any name is set, later label changes do not
    /// replace it. If a name this control applied is later emptied, it is not filled again.
    /// </summary>
    private void UpdateAutomationName()
    {
        if (_autoNameApplied && string.IsNullOrEmpty(AutomationProperties.GetName(this)))
            return;

        if (!string.IsNullOrEmpty(AutomationProperties.GetName(this)))
            return;

        var label = (Header as string) ?? (string.IsNullOrEmpty(FloatingLabel) ? null : FloatingLabel)
            ?? (string.IsNullOrEmpty(Placeholder) ? null : Placeholder) ?? string.Empty;

        if (!string.IsNullOrEmpty(label))
        {
            AutomationProperties.SetName(this, label);
            _autoNameApplied = true;
        }
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Validation.HasError is attached to this control, so watching it here also sees an error
        // clearing.
        if (ReferenceEquals(e.Property, Validation.HasErrorProperty))
            SyncValidationState();
    }

    private void OnValidationError(object? sender, ValidationErrorEventArgs e) => SyncValidationState();

    /// <summary>
    /// HasError follows Validation.HasError, and the message is the first error's content as text,
    /// or empty when there is none.
    /// </summary>
    private void SyncValidationState()
    {
        if (!SyncErrorFromValidation || _syncingValidation) return;

        _syncingValidation = true;
        try
        {
            var hasError = Validation.GetHasError(this);
            var errors = Validation.GetErrors(this);
            var message = errors.Count > 0 && errors[0].ErrorContent is not null ? errors[0].ErrorContent!.ToString()! : string.Empty;

            SetCurrentValue(HasErrorProperty, hasError);
            SetCurrentValue(ErrorMessageProperty, message);
        }
        finally
        {
            _syncingValidation = false;
        }
    }

    /// <summary>
    /// Parses the colour string and freezes the brush so one instance can serve as a shared
    /// default.
    /// </summary>
    private static SolidColorBrush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
