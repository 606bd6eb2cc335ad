/*
 * A WPF date picker that keeps a nullable SelectedDate in step with a masked text field and a
 * popup calendar. The text field's Value holds only the eight digits of day, month and four-digit
 * year. A complete eight-digit entry is parsed at once and committed only if it falls within
 * Minimum/Maximum. Shorter entries are left alone until focus is lost, Enter is pressed or the
 * dropdown opens, and then TryParseSmartDate reads the displayed text. The _updatingText flag
 * stops the date-to-text and text-to-date updates from feeding each other, and nothing syncs until
 * OnApplyTemplate has found the template parts. Binding validation errors on the control are
 * mirrored into HasError and ErrorMessage while SyncErrorFromValidation is true.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DalvoNo.Core.UI.Input
{
    /// <summary>
    /// Selector de fechas controlado por UI.
    /// Recibe <see cref="SelectedDate"/>, rangos y estado visual; aplica sus reglas y
    /// expone <see cref="HasError"/>/<see cref="ErrorMessage"/> para que la app (o el VM)
    /// decida las acciones.
    /// El campo es una <see cref="SpMaskedTextBox"/> con máscara dd/MM/yyyy,
    /// apoyada por un calendario emergente.
    /// </summary>
    [TemplatePart(Name = PartTextBox, Type = typeof(SpMaskedTextBox))]
    [TemplatePart(Name = PartCalendar, Type = typeof(SpCalendar))]
    [TemplatePart(Name = PartPopup, Type = typeof(Popup))]
    public class SpDatePicker : Control
    {
        /// <summary>
        /// These names must match the x:Name of elements in the control template. A part that is
        /// missing or of another type leaves its field null, and every feature that uses it quietly
        /// does nothing.
        /// </summary>
        private const string PartTextBox = "PART_TextBox";
        private const string PartCalendar = "PART_Calendar";
        private const string PartPopup = "PART_Popup";

        public const string DateFormat = "dd/MM/yyyy";
        /// <summary>
        /// This is the format of the masked box's Value, which has no separators; for example, 14
        /// July 2006 is stored as "14072006". Its length of 8 also serves as the test for a
        /// complete entry.
        /// </summary>
        private const string DigitsFormat = "ddMMyyyy";

        /// <summary>
        /// These fields stay null until OnApplyTemplate runs, so every use of them is null-checked.
        /// </summary>
        private SpMaskedTextBox? _textBox;
        private SpCalendar? _calendar;
        private Popup? _popup;
        /// <summary>
        /// This is a reentrancy guard for SyncValidationState, because setting HasError and
        /// ErrorMessage can raise property changes that lead back into the sync.
        /// </summary>
        private bool _syncingValidation;
        /// <summary>
        /// This flag is true while one side is writing the other. It stops PushDateToText's write
        /// to the text box from being parsed again, and stops OnTextValueChanged's write to
        /// SelectedDate from reformatting the box mid-typing.
        /// </summary>
        private bool _updatingText;

        /// <summary>
        /// SelectedDate binds two-way by default, and every change is pushed into the text field
        /// through OnSelectedDateChanged.
        /// </summary>
        public static readonly DependencyProperty SelectedDateProperty =
            DependencyProperty.Register(nameof(SelectedDate), typeof(DateTime?), typeof(SpDatePicker),
                new FrameworkPropertyMetadata(null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedDateChanged));

        /// <summary>
        /// The bounds are checked only when a typed date or Today is committed, and only on the
        /// date part. Changing a bound does not re-check the current SelectedDate.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(DateTime?), typeof(SpDatePicker), new PropertyMetadata(null));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(DateTime?), typeof(SpDatePicker), new PropertyMetadata(null));

        /// <summary>
        /// The change callback only prepares and focuses the calendar when the dropdown opens.
        /// Opening and closing the popup itself is left to the template.
        /// </summary>
        public static readonly DependencyProperty IsDropDownOpenProperty =
            DependencyProperty.Register(nameof(IsDropDownOpen), typeof(bool), typeof(SpDatePicker),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnIsDropDownOpenChanged));

        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(nameof(Header), typeof(object), typeof(SpDatePicker), new PropertyMetadata(null));

        public static readonly DependencyProperty FloatingLabelProperty =
            DependencyProperty.Register(nameof(FloatingLabel), typeof(string), typeof(SpDatePicker),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(SpDatePicker),
                new PropertyMetadata("jj/mm/aaaa"));

        public static readonly DependencyProperty PlaceholderPaddingProperty =
            DependencyProperty.Register(nameof(PlaceholderPadding), typeof(Thickness?), typeof(SpDatePicker),
                new PropertyMetadata(null));

        public static readonly DependencyProperty HelperTextProperty =
            DependencyProperty.Register(nameof(HelperText), typeof(string), typeof(SpDatePicker),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ContainerTypeProperty =
            DependencyProperty.Register(nameof(ContainerType), typeof(InputContainerType), typeof(SpDatePicker),
                new PropertyMetadata(InputContainerType.Outlined));

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(SpDatePicker),
                new PropertyMetadata(new CornerRadius(8)));

        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(SpDatePicker),
                new PropertyMetadata(false));

        public static readonly DependencyProperty MoveFocusOnEnterProperty =
            DependencyProperty.Register(nameof(MoveFocusOnEnter), typeof(bool), typeof(SpDatePicker),
                new PropertyMetadata(true));

        public static readonly DependencyProperty SelectAllOnFocusProperty =
            DependencyProperty.Register(nameof(SelectAllOnFocus), typeof(bool), typeof(SpDatePicker),
                new PropertyMetadata(false));

        public static readonly DependencyProperty ShowClearButtonProperty =
            DependencyProperty.Register(nameof(ShowClearButton), typeof(bool), typeof(SpDatePicker),
                new PropertyMetadata(false));

        public static readonly DependencyProperty ShowCalendarButtonProperty =
            DependencyProperty.Register(nameof(ShowCalendarButton), typeof(bool), typeof(SpDatePicker),
                new PropertyMetadata(true));

        public static readonly DependencyProperty HelperTextVisibilityProperty =
            DependencyProperty.Register(nameof(HelperTextVisibility), typeof(Visibility), typeof(SpDatePicker),
                new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// HasError binds two-way by default so a view model can read the mirrored validation
        /// state. SyncValidationState overwrites it whenever it runs with sync enabled.
        /// </summary>
        public static readonly DependencyProperty HasErrorProperty =
            DependencyProperty.Register(nameof(HasError), typeof(bool), typeof(SpDatePicker),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty ErrorMessageProperty =
            DependencyProperty.Register(nameof(ErrorMessage), typeof(string), typeof(SpDatePicker),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Toggling this property re-runs the sync. Turning it off stops later updates but leaves
        /// the last HasError and ErrorMessage values in place.
        /// </summary>
        public static readonly DependencyProperty SyncErrorFromValidationProperty =
            DependencyProperty.Register(nameof(SyncErrorFromValidation), typeof(bool), typeof(SpDatePicker),
                new PropertyMetadata(true, (d, _) => ((SpDatePicker)d).SyncValidationState()));

        static SpDatePicker()
        {
            // Overriding the default style key makes WPF look up the theme style keyed to this
            // type instead of the Control style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SpDatePicker),
                new FrameworkPropertyMetadata(typeof(SpDatePicker)));
        }

        public SpDatePicker()
        {
            // All three commands report they cannot execute while the control is disabled or
            // read-only, and ToggleDropDown checks this again itself.
            ToggleDropDownCommand = new UiCommand(_ => ToggleDropDown(), _ => IsEnabled && !IsReadOnly);
            TodayCommand = new UiCommand(_ => SelectToday(), _ => IsEnabled && !IsReadOnly);
            ClearCommand = new UiCommand(_ => ClearValue(), _ => IsEnabled && !IsReadOnly);
            // The Validation.Error event fires only for bindings that notify on validation errors.
            // OnPropertyChanged watches Validation.HasError to cover the other cases.
            Validation.AddErrorHandler(this, OnValidationError);
        }

        #region Propiedades

        public DateTime? SelectedDate
        {
            get => (DateTime?)GetValue(SelectedDateProperty);
            set => SetValue(SelectedDateProperty, value);
        }

        public DateTime? Minimum
        {
            get => (DateTime?)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public DateTime? Maximum
        {
            get => (DateTime?)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public bool IsDropDownOpen
        {
            get => (bool)GetValue(IsDropDownOpenProperty);
            set => SetValue(IsDropDownOpenProperty, value);
        }

        public object? Header
        {
            get => GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public string FloatingLabel
        {
            get => (string)GetValue(FloatingLabelProperty);
            set => SetValue(FloatingLabelProperty, value);
        }

        public string Placeholder
        {
            get => (string)GetValue(PlaceholderProperty);
            set => SetValue(PlaceholderProperty, value);
        }

        public Thickness? PlaceholderPadding
        {
            get => (Thickness?)GetValue(PlaceholderPaddingProperty);
            set => SetValue(PlaceholderPaddingProperty, value);
        }

        public string HelperText
        {
            get => (string)GetValue(HelperTextProperty);
            set => SetValue(HelperTextProperty, value);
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

        public bool SelectAllOnFocus
        {
            get => (bool)GetValue(SelectAllOnFocusProperty);
            set => SetValue(SelectAllOnFocusProperty, value);
        }

        public bool ShowClearButton
        {
            get => (bool)GetValue(ShowClearButtonProperty);
            set => SetValue(ShowClearButtonProperty, value);
        }

        public bool ShowCalendarButton
        {
            get => (bool)GetValue(ShowCalendarButtonProperty);
            set => SetValue(ShowCalendarButtonProperty, value);
        }

        public Visibility HelperTextVisibility
        {
            get => (Visibility)GetValue(HelperTextVisibilityProperty);
            set => SetValue(HelperTextVisibilityProperty, value);
        }

        public bool HasError
        {
            get => (bool)GetValue(HasErrorProperty);
            set => SetValue(HasErrorProperty, value);
        }

        public string ErrorMessage
        {
            get => (string)GetValue(ErrorMessageProperty);
            set => SetValue(ErrorMessageProperty, value);
        }

        public bool SyncErrorFromValidation
        {
            get => (bool)GetValue(SyncErrorFromValidationProperty);
            set => SetValue(SyncErrorFromValidationProperty, value);
        }

        #endregion

        #region Commands

        public ICommand ToggleDropDownCommand { get; }
        public ICommand TodayCommand { get; }
        public ICommand ClearCommand { get; }

        #endregion

        #region Template

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The template can be applied more than once, so handlers are removed from the old
            // parts before the fields are replaced. Without this, an old part would keep calling
            // into this control, or a part could end up subscribed twice.
            if (_calendar != null)
            {
                _calendar.DateSelected -= OnCalendarDateSelected;
                _calendar.Cancelled -= OnCalendarCancelled;
            }

            if (_textBox != null)
            {
                _textBox.ValueChanged -= OnTextValueChanged;
                _textBox.LostKeyboardFocus -= OnTextLostFocus;
            }

            _textBox = GetTemplateChild(PartTextBox) as SpMaskedTextBox;
            _calendar = GetTemplateChild(PartCalendar) as SpCalendar;
            _popup = GetTemplateChild(PartPopup) as Popup;

            if (_calendar != null)
            {
                _calendar.DateSelected += OnCalendarDateSelected;
                _calendar.Cancelled += OnCalendarCancelled;
            }

            if (_textBox != null)
            {
                _textBox.ValueChanged += OnTextValueChanged;
                _textBox.LostKeyboardFocus += OnTextLostFocus;
                // SelectedDate may have been set before the template existed, so the text is
                // filled once the box is found.
                PushDateToText();
            }

            SyncValidationState();
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            // This handles only the case where focus lands on the control itself, for example by
            // tabbing. Focus is then forwarded to the text box, and focus arriving at child
            // elements is left where it is.
            if (ReferenceEquals(e.NewFocus, this))
                _textBox?.Focus();
        }

        #endregion

        #region Valor y máscara

        private static void OnSelectedDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SpDatePicker)d).PushDateToText();
        }

        /// <summary>Refleja la fecha en los dígitos de la máscara (sin disparar re-formateo).</summary>
        private void PushDateToText()
        {
            // A null box means there is no template yet; OnApplyTemplate pushes the date later.
            if (_updatingText || _textBox == null)
                return;

            _updatingText = true;
            try
            {
                // For example, 5 March 2024 becomes "05032024". A null date writes an empty
                // string, which clears the mask.
                _textBox.Value = SelectedDate.HasValue
                    ? SelectedDate.Value.ToString(DigitsFormat, System.Globalization.CultureInfo.InvariantCulture)
                    : string.Empty;
            }
            finally { _updatingText = false; }
        }

        private void OnTextValueChanged(object? sender, EventArgs e)
        {
            if (_updatingText || _textBox == null)
                return;

            // An empty value clears the date. A partial value, such as "1407", leaves SelectedDate
            // unchanged until SmartNormalize runs.
            var digits = _textBox.Value;
            _updatingText = true;
            try
            {
                if (string.IsNullOrEmpty(digits)) { SelectedDate = null; return; }
                // An impossible date such as "31022024" fails TryParseExact, and an out-of-range
                // date fails InRange. In both cases the previous SelectedDate is kept while the
                // typed digits stay visible.
                if (digits.Length == DigitsFormat.Length &&
                    DateTime.TryParseExact(digits, DigitsFormat,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var date) &&
                    InRange(date))
                {
                    SelectedDate = date;
                }
            }
            finally { _updatingText = false; }
        }

        /// <summary>
        /// Leaving the field completes a partial entry into a full date where possible.
        /// </summary>
        private void OnTextLostFocus(object? sender, KeyboardFocusChangedEventArgs e) => SmartNormalize();

        /// <summary>
        /// Normaliza la entrada en vivo ("14/7/06" → "14/07/2006"). Solo actúa si aún no es
        /// un dd/MM/yyyy completo — una sola parseada.
        /// </summary>
        private void SmartNormalize()
        {
            if (_updatingText || _textBox == null)
                return;

            var digits = _textBox.Value;
            // A full eight-digit value was already parsed, or rejected, by OnTextValueChanged, so
            // it is not parsed a second time. Null or shorter values go on to the smart parse of
            // the displayed Text, which includes the separators.
            if (digits != null && digits.Length == DigitsFormat.Length)
                return;

            // A successful parse sets SelectedDate, and PushDateToText then rewrites the box with
            // all eight digits. A failed or out-of-range parse leaves both the date and the text
            // as they were.
            if (TryParseSmartDate(_textBox.Text, out var date) && InRange(date))
                SelectedDate = date;
        }

        /// <summary>
        /// Parsea una fecha en texto libre tolerando días/meses de uno o dos dígitos y
        /// años de dos o cuatro. Si falta el día se usa 1.
        /// </summary>
        public static bool TryParseSmartDate(string? text, out DateTime date)
        {
            date = default;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Each slash-separated part keeps only its digits, and any parts after the third are
            // ignored. For example, "14/7/06" gives day "14", month "7" and year "06".
            var parts = text.Split('/');
            var day = Digits(parts.Length > 0 ? parts[0] : string.Empty);
            var month = Digits(parts.Length > 1 ? parts[1] : string.Empty);
            var year = Digits(parts.Length > 2 ? parts[2] : string.Empty);

            // Month and year are required. "7/06" yields an empty year and fails, while "/07/2006"
            // has an empty day and becomes 1 July 2006.
            if (month.Length == 0 || year.Length == 0)
                return false;

            var d = day.Length == 0 ? 1 : int.Parse(day, System.Globalization.CultureInfo.InvariantCulture);
            var m = int.Parse(month, System.Globalization.CultureInfo.InvariantCulture);
            // Years of one or two digits go through the current culture's calendar window; with a
            // window ending at 2049, "06" becomes 2006. Years of three or more digits are taken
            // literally, so "206" is the year 206.
            var y = year.Length <= 2
                ? System.Globalization.CultureInfo.CurrentCulture.Calendar
                    .ToFourDigitYear(int.Parse(year, System.Globalization.CultureInfo.InvariantCulture))
                : int.Parse(year, System.Globalization.CultureInfo.InvariantCulture);

            // The ranges are checked before the DateTime is built so that the constructor never
            // throws. DaysInMonth handles leap years, so 29/02/2023 is rejected and 29/02/2024 is
            // accepted.
            if (m < 1 || m > 12 || y < 1 || y > 9999)
                return false;
            if (d < 1 || d > DateTime.DaysInMonth(y, m))
                return false;

            date = new DateTime(y, m, d);
            return true;
        }

        /// <summary>
        /// Only ASCII 0 to 9 are kept, so stray letters, spaces or mask placeholder characters
        /// inside a part are dropped.
        /// </summary>
        private static string Digits(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;

            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var ch in s)
                if (ch >= '0' && ch <= '9')
                    sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>
        /// Only the date parts are compared, so a bound that carries a time of day still allows its
        /// own day. A null bound leaves that side open.
        /// </summary>
        private bool InRange(DateTime d) =>
            (Minimum == null || d.Date >= Minimum.Value.Date) &&
            (Maximum == null || d.Date <= Maximum.Value.Date);

        #endregion

        #region Calendario emergente

        /// <summary>
        /// Picking a date and cancelling both close the popup and return focus to the text field.
        /// </summary>
        private void OnCalendarDateSelected(object? sender, DateTime e) => CloseAndFocus();

        private void OnCalendarCancelled(object? sender, EventArgs e) => CloseAndFocus();

        private static void OnIsDropDownOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (SpDatePicker)d;
            // Only the transition to open is handled, and only when the template supplied a
            // calendar.
            if (!(bool)e.NewValue || picker._calendar == null)
                return;

            // Vista en Días, mostrando el mes de la fecha (o el actual si está vacía).
            var show = picker.SelectedDate ?? DateTime.Today;
            picker._calendar.View = CalendarView.Days;
            // The calendar displays the first day of the chosen month and keeps keyboard focus on
            // the exact day. For an empty date it uses today.
            picker._calendar.DisplayDate = new DateTime(show.Year, show.Month, 1);
            picker._calendar.FocusedDate = show.Date;

            // Focus is deferred to Input priority so it happens after the popup has had a chance
            // to open. Focusing synchronously would target content that may not be shown yet.
            picker.Dispatcher.BeginInvoke(
                new Action(() => picker._calendar.Focus()),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        #endregion

        #region Acciones

        private void ToggleDropDown()
        {
            if (!IsEnabled || IsReadOnly)
                return;
            // Normalizing before opening lets a partly typed date become the month the calendar
            // shows.
            if (!IsDropDownOpen)
                SmartNormalize();
            // SetCurrentValue changes the value without replacing any binding placed on
            // IsDropDownOpen.
            SetCurrentValue(IsDropDownOpenProperty, !IsDropDownOpen);
        }

        private void SelectToday()
        {
            var today = DateTime.Today;
            // If today falls outside the bounds, the command does nothing, and the popup and focus
            // stay as they were.
            if ((Minimum != null && today < Minimum.Value.Date) ||
                (Maximum != null && today > Maximum.Value.Date))
                return;

            SelectedDate = today;
            CloseAndFocus();
        }

        private void ClearValue()
        {
            SelectedDate = null;
            CloseAndFocus();
        }

        private void CloseAndFocus()
        {
            // The popup is closed first and focus is then returned to the text box, so that
            // keyboard input continues in the field.
            SetCurrentValue(IsDropDownOpenProperty, false);
            _textBox?.Focus();
        }

        #endregion

        #region Teclado

        /// <inheritdoc/>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // The && binds tighter than ||, so this matches Alt+Down, or F4 with any modifiers.
            if (e.Key == Key.Down && (Keyboard.Modifiers & ModifierKeys.Alt) != 0 ||
                e.Key == Key.F4)
            {
                if (IsEnabled && !IsReadOnly)
                {
                    SmartNormalize();
                    SetCurrentValue(IsDropDownOpenProperty, true);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Enter && IsDropDownOpen)
            {
                CloseAndFocus();
                e.Handled = true;
            }
            // En Enter, con el desplegable cerrado, normaliza la fecha escrita.
            else if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                if (!IsDropDownOpen)
                {
                    SmartNormalize();
                    if (MoveFocusOnEnter)
                        (_textBox ?? (UIElement)this)
                            .MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    e.Handled = true;
                }
            }

            // The base handler still runs after a key has been marked handled here.
            base.OnPreviewKeyDown(e);
        }

        #endregion

        #region Validación

        /// <inheritdoc/>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Changes to the attached Validation.HasError on this element trigger a sync even when
            // no Validation.Error event was raised.
            if (e.Property == Validation.HasErrorProperty)
                SyncValidationState();
        }

        private void OnValidationError(object? sender, ValidationErrorEventArgs e) => SyncValidationState();

        private void SyncValidationState()
        {
            if (!SyncErrorFromValidation || _syncingValidation)
                return;

            _syncingValidation = true;
            try
            {
                var hasError = Validation.GetHasError(this);
                // Only the first error's content is shown. A null content, or no errors at all,
                // gives an empty message.
                ReadOnlyObservableCollection<ValidationError> errors = Validation.GetErrors(this);
                var message = errors.Count > 0 && errors[0].ErrorContent != null
                    ? errors[0].ErrorContent!.ToString()
                    : string.Empty;

                // SetCurrentValue leaves bindings on HasError and ErrorMessage in place, so the
                // two-way HasError still reaches its source.
                SetCurrentValue(HasErrorProperty, hasError);
                SetCurrentValue(ErrorMessageProperty, message);
            }
            finally
            {
                _syncingValidation = false;
            }
        }

        #endregion
    }
}
