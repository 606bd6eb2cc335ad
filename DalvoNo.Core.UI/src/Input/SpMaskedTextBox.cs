/*
 * Declares SpMaskedTextBox, a TextBox subclass, with its mask configuration, the public wrappers,
 * the read-only state properties and mask-rule resolution. Changes to Mask, PromptChar and
 * CustomRules all go through RebuildEngine, which creates a new MaskEngine from the merged global
 * and per-instance rules and loads the previous raw value into it. Read-only flags are registered
 * with private keys, so only this class writes them while templates bind to the public properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DalvoNo.Core.UI.Input
{
    /// <summary>
    /// Masked text box: the value follows a <see cref="Mask"/>, with prompt/placeholder,
    /// paste handling, a numeric (decimal) mode and a password/PIN mode.
    /// </summary>
    [TemplatePart(Name = PartContentHost, Type = typeof(ScrollViewer))]
    [TemplatePart(Name = PartClear, Type = typeof(ButtonBase))]
    public partial class SpMaskedTextBox : TextBox
    {
        private const string PartContentHost = "PART_ContentHost";
        /// <summary>
        /// Template part name; OnApplyTemplate looks it up and attaches the clear handler to it.
        /// </summary>
        private const string PartClear = "PART_Clear";

        // ===== mask configuration =====

        public static readonly DependencyProperty MaskProperty =
            DependencyProperty.Register(nameof(Mask), typeof(string), typeof(SpMaskedTextBox),
                new PropertyMetadata(string.Empty,
                    (d, _) => ((SpMaskedTextBox)d).RebuildEngine()));

        /// <summary>
        /// Also read by TypeChar, so typing the prompt character can clear a cell when
        /// ResetOnPrompt is set.
        /// </summary>
        public static readonly DependencyProperty PromptCharProperty =
            DependencyProperty.Register(nameof(PromptChar), typeof(char), typeof(SpMaskedTextBox),
                new PropertyMetadata('_', (d, _) => ((SpMaskedTextBox)d).RebuildEngine()));

        /// <summary>
        /// Two-way. Holds the engine's value in ValueFormat in mask mode, the buffer in password
        /// mode, and the raw text when no mask is set.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(string), typeof(SpMaskedTextBox),
                new FrameworkPropertyMetadata(string.Empty,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnValueChanged));

        /// <summary>
        /// A change re-exports the current content through PushValue without changing the displayed
        /// text.
        /// </summary>
        public static readonly DependencyProperty ValueFormatProperty =
            DependencyProperty.Register(nameof(ValueFormat), typeof(MaskValueFormat), typeof(SpMaskedTextBox),
                new PropertyMetadata(MaskValueFormat.ExcludePromptAndLiterals,
                    (d, _) => ((SpMaskedTextBox)d).PushValue()));

        public static readonly DependencyProperty HidePromptOnLeaveProperty =
            DependencyProperty.Register(nameof(HidePromptOnLeave), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(true, (d, _) => ((SpMaskedTextBox)d).RenderFromEngine()));

        /// <summary>
        /// Placeholder affects both the placeholder flag and the fallback automation name.
        /// </summary>
        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(SpMaskedTextBox),
                new PropertyMetadata(string.Empty, (d, _) =>
                {
                    var box = (SpMaskedTextBox)d;
                    box.UpdateStateProperties();
                    box.UpdateAutomationName();
                }));

        /// <summary>Indent of the gray placeholder; null when not set.</summary>
        public static readonly DependencyProperty PlaceholderPaddingProperty =
            DependencyProperty.Register(nameof(PlaceholderPadding), typeof(Thickness?), typeof(SpMaskedTextBox));

        /// <summary>
        /// Read by TypeChar for each typed character; there is no callback, since it only affects
        /// later input.
        /// </summary>
        public static readonly DependencyProperty ResetOnSpaceProperty =
            DependencyProperty.Register(nameof(ResetOnSpace), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(true));

        public static readonly DependencyProperty ResetOnPromptProperty =
            DependencyProperty.Register(nameof(ResetOnPrompt), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(true));

        public static readonly DependencyProperty MoveFocusOnEnterProperty =
            DependencyProperty.Register(nameof(MoveFocusOnEnter), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false));

        public static readonly DependencyProperty SelectAllOnFocusProperty =
            DependencyProperty.Register(nameof(SelectAllOnFocus), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false));

        /// <summary>PIN/password presentation: the value is typed normally but always
        /// displayed as a run of <see cref="PasswordChar"/> bullets, and Cut is
        /// disabled. The mask is not used while this mode is on.</summary>
        public static readonly DependencyProperty IsPasswordProperty =
            DependencyProperty.Register(nameof(IsPassword), typeof(bool),
                typeof(SpMaskedTextBox),
                new PropertyMetadata(false, (d, _) => ((SpMaskedTextBox)d).OnPasswordModeChanged()));

        /// <summary>
        /// A new bullet character re-renders the bullets only while password mode is active.
        /// </summary>
        public static readonly DependencyProperty PasswordCharProperty =
            DependencyProperty.Register(nameof(PasswordChar), typeof(char),
                typeof(SpMaskedTextBox),
                new PropertyMetadata('●', (d, _) =>
                {
                    var box = (SpMaskedTextBox)d;
                    if (box.IsPasswordMode)
                    {
                        box.RenderPassword();
                    }
                }));

        /// <summary>
        /// Extra mask rules for this instance (see <see cref="MaskRule"/>). They win over
        /// rules registered with <see cref="RegisterMaskCharacter"/> for the same symbol.
        /// </summary>
        public ObservableCollection<MaskRule> CustomRules { get; }

        /// <summary>
        /// Real characters in password mode; Text holds only bullets of the same length.
        /// </summary>
        private readonly StringBuilder _password = new StringBuilder();

        public SpMaskedTextBox()
        {
            CustomRules = new ObservableCollection<MaskRule>();
            // Adding, removing or replacing rules rebuilds the engine, which keeps the content
            // typed so far.
            CustomRules.CollectionChanged += (_, __) => RebuildEngine();
            // the TextBox's own undo stack would not match the mask engine's edits
            IsUndoEnabled = false;
            // Paste is intercepted for every mode; OnPaste decides whether the built-in paste
            // proceeds.
            DataObject.AddPastingHandler(this, OnPaste);
            // Replaces the TextBox's own Cut, so the engine or the password mode controls what is
            // removed.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Cut, OnCut, OnCanCut));

            // Keep HasError/ErrorMessage in sync with WPF's own Validation errors,
            // also when a host ValidationRule is attached later via SetBinding.
            Validation.AddErrorHandler(this, OnValidationErrorEvent);
        }

        /// <summary>
        /// Registers (or replaces) a mask symbol for all instances; an instance picks it
        /// up when its engine is rebuilt. <see cref="CustomRules"/> win for the same symbol.
        /// </summary>
        public static void RegisterMaskCharacter(char symbol, string pattern, bool required = true)
        {
            // Removing before adding keeps at most one global rule per symbol, so a second
            // registration replaces the first.
            GlobalRules.RemoveAll(r => r.Symbol == symbol);
            GlobalRules.Add(new MaskRule { Symbol = symbol, Pattern = pattern, Required = required });
        }

        // Rules from RegisterMaskCharacter, shared by all instances.
        private static readonly List<MaskRule> GlobalRules = new List<MaskRule>();

        // ===== view surface =====

        public string Mask { get => (string)GetValue(MaskProperty); set => SetValue(MaskProperty, value); }
        public char PromptChar { get => (char)GetValue(PromptCharProperty); set => SetValue(PromptCharProperty, value); }
        public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public MaskValueFormat ValueFormat { get => (MaskValueFormat)GetValue(ValueFormatProperty); set => SetValue(ValueFormatProperty, value); }
        public bool HidePromptOnLeave { get => (bool)GetValue(HidePromptOnLeaveProperty); set => SetValue(HidePromptOnLeaveProperty, value); }
        public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
        public Thickness? PlaceholderPadding { get => (Thickness?)GetValue(PlaceholderPaddingProperty); set => SetValue(PlaceholderPaddingProperty, value); }
        public bool ResetOnSpace { get => (bool)GetValue(ResetOnSpaceProperty); set => SetValue(ResetOnSpaceProperty, value); }
        public bool ResetOnPrompt { get => (bool)GetValue(ResetOnPromptProperty); set => SetValue(ResetOnPromptProperty, value); }
        public bool MoveFocusOnEnter { get => (bool)GetValue(MoveFocusOnEnterProperty); set => SetValue(MoveFocusOnEnterProperty, value); }
        public bool SelectAllOnFocus { get => (bool)GetValue(SelectAllOnFocusProperty); set => SetValue(SelectAllOnFocusProperty, value); }
        public bool IsPassword { get => (bool)GetValue(IsPasswordProperty); set => SetValue(IsPasswordProperty, value); }
        public char PasswordChar { get => (char)GetValue(PasswordCharProperty); set => SetValue(PasswordCharProperty, value); }

        public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public Brush FocusBorderBrush { get => (Brush)GetValue(FocusBorderBrushProperty); set => SetValue(FocusBorderBrushProperty, value); }
        public Brush HoverBorderBrush { get => (Brush)GetValue(HoverBorderBrushProperty); set => SetValue(HoverBorderBrushProperty, value); }
        public Brush ErrorBrush { get => (Brush)GetValue(ErrorBrushProperty); set => SetValue(ErrorBrushProperty, value); }
        public Brush DisabledBackground { get => (Brush)GetValue(DisabledBackgroundProperty); set => SetValue(DisabledBackgroundProperty, value); }
        public Brush PlaceholderForeground { get => (Brush)GetValue(PlaceholderForegroundProperty); set => SetValue(PlaceholderForegroundProperty, value); }

        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public DataTemplate HeaderTemplate { get => (DataTemplate)GetValue(HeaderTemplateProperty); set => SetValue(HeaderTemplateProperty, value); }

        /// <summary>Text of the floating label, floated when the control has focus or
        /// already holds a value. Empty hides the label.</summary>
        public string FloatingLabel { get => (string)GetValue(FloatingLabelProperty); set => SetValue(FloatingLabelProperty, value); }

        /// <summary>Outlined or Filled look, modeled after the Material 3 text field
        /// container types.</summary>
        public InputContainerType ContainerType { get => (InputContainerType)GetValue(ContainerTypeProperty); set => SetValue(ContainerTypeProperty, value); }

        public Brush FilledBackground { get => (Brush)GetValue(FilledBackgroundProperty); set => SetValue(FilledBackgroundProperty, value); }

        public string HelperText { get => (string)GetValue(HelperTextProperty); set => SetValue(HelperTextProperty, value); }
        public bool ShowHelperText { get => (bool)GetValue(ShowHelperTextProperty); set => SetValue(ShowHelperTextProperty, value); }
        public Visibility HelperTextVisibility { get => (Visibility)GetValue(HelperTextVisibilityProperty); set => SetValue(HelperTextVisibilityProperty, value); }

        /// <summary>Arbitrary widget rendered on the leading side (left).</summary>
        public object LeadingView { get => GetValue(LeadingViewProperty); set => SetValue(LeadingViewProperty, value); }
        public DataTemplate LeadingViewTemplate { get => (DataTemplate)GetValue(LeadingViewTemplateProperty); set => SetValue(LeadingViewTemplateProperty, value); }

        /// <summary>Arbitrary widget rendered on the trailing side (right).</summary>
        public object TrailingView { get => GetValue(TrailingViewProperty); set => SetValue(TrailingViewProperty, value); }
        public DataTemplate TrailingViewTemplate { get => (DataTemplate)GetValue(TrailingViewTemplateProperty); set => SetValue(TrailingViewTemplateProperty, value); }

        public bool ShowCharacterCount { get => (bool)GetValue(ShowCharacterCountProperty); set => SetValue(ShowCharacterCountProperty, value); }

        /// <summary>Maximum counted characters shown as "n/max". 0 falls back to the mask's
        /// editable cell count.</summary>
        public int CounterMaxLength { get => (int)GetValue(CounterMaxLengthProperty); set => SetValue(CounterMaxLengthProperty, value); }

        /// <summary>Keeps the floating label in the "floated" position even while the control
        /// is unfocused and empty (Material keeps its outline notch in that case).</summary>
        public bool IsHintAlwaysFloated { get => (bool)GetValue(IsHintAlwaysFloatedProperty); set => SetValue(IsHintAlwaysFloatedProperty, value); }

        public bool ReserveAssistiveSpace { get => (bool)GetValue(ReserveAssistiveSpaceProperty); set => SetValue(ReserveAssistiveSpaceProperty, value); }

        // ===== numeric (decimal) display mode =====

        /// <summary>Mask vs Numeric entry. Numeric mode edits a <c>decimal</c> via
        /// <see cref="NumberValue"/>: free typing while focused, displayed with
        /// digit-grouping when not focused, and clamped to
        /// [<see cref="MinValue"/>, <see cref="MaxValue"/>] on commit.</summary>
        public SpInputMode InputMode { get => (SpInputMode)GetValue(InputModeProperty); set => SetValue(InputModeProperty, value); }

        public decimal? NumberValue { get => (decimal?)GetValue(NumberValueProperty); set => SetValue(NumberValueProperty, value); }
        public int DecimalDigits { get => (int)GetValue(DecimalDigitsProperty); set => SetValue(DecimalDigitsProperty, value); }
        public decimal? MinValue { get => (decimal?)GetValue(MinValueProperty); set => SetValue(MinValueProperty, value); }
        public decimal? MaxValue { get => (decimal?)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }
        public bool UseGroupSeparator { get => (bool)GetValue(UseGroupSeparatorProperty); set => SetValue(UseGroupSeparatorProperty, value); }
        public bool AllowNegative { get => (bool)GetValue(AllowNegativeProperty); set => SetValue(AllowNegativeProperty, value); }
        public bool ShowClearButton { get => (bool)GetValue(ShowClearButtonProperty); set => SetValue(ShowClearButtonProperty, value); }
        public bool HasError { get => (bool)GetValue(HasErrorProperty); set => SetValue(HasErrorProperty, value); }
        public string ErrorMessage { get => (string)GetValue(ErrorMessageProperty); set => SetValue(ErrorMessageProperty, value); }

        /// <summary>When true (the default), the field keeps <see cref="HasError"/> and
        /// <see cref="ErrorMessage"/> synchronized with WPF's native
        /// <see cref="Validation"/> state, so existing host validation logic works
        /// unchanged. Set false to drive the error appearance manually from a host
        /// binding instead.</summary>
        public bool SyncErrorFromValidation { get => (bool)GetValue(SyncErrorFromValidationProperty); set => SetValue(SyncErrorFromValidationProperty, value); }

        public ICommand ValueChangedCommand { get => (ICommand)GetValue(ValueChangedCommandProperty); set => SetValue(ValueChangedCommandProperty, value); }
        public ICommand MaskCompletedCommand { get => (ICommand)GetValue(MaskCompletedCommandProperty); set => SetValue(MaskCompletedCommandProperty, value); }
        public bool MoveFocusOnCompleted { get => (bool)GetValue(MoveFocusOnCompletedProperty); set => SetValue(MoveFocusOnCompletedProperty, value); }

        /// <summary>Clears the content. Wired to the built-in clear button; can also be
        /// executed directly by a host.</summary>
        public ICommand ClearCommand => _clearCommand ?? (_clearCommand = new RelayCommand(_ => ClearContent(),
            _ => !IsReadOnly && IsEnabled));

        /// <summary>
        /// These have no setters; UpdateStateProperties, UpdateAdornerStates, OnHeaderChanged and
        /// OnFloatingLabelChanged write them through the private keys.
        /// </summary>
        public bool IsMaskCompleted => (bool)GetValue(IsMaskCompletedProperty);
        public bool IsMaskFull => (bool)GetValue(IsMaskFullProperty);
        public bool ShowPlaceholder => (bool)GetValue(ShowPlaceholderProperty);
        public bool ShowClear => (bool)GetValue(ShowClearProperty);
        public bool ShowHeader => (bool)GetValue(ShowHeaderProperty);
        public bool ShowError => (bool)GetValue(ShowErrorProperty);
        public bool ShowFloatingLabel => (bool)GetValue(ShowFloatingLabelProperty);
        public bool IsFloating => (bool)GetValue(IsFloatingProperty);
        public bool ShowHelper => (bool)GetValue(ShowHelperProperty);
        public bool ShowLeadingView => (bool)GetValue(ShowLeadingViewProperty);
        public bool ShowTrailingView => (bool)GetValue(ShowTrailingViewProperty);
        public string CharacterCountText => (string)GetValue(CharacterCountTextProperty);
        public bool IsCounterError => (bool)GetValue(IsCounterErrorProperty);

        // ===== events and commands =====

        /// <summary>Raised after each edit and whenever <see cref="Value"/> or
        /// <see cref="NumberValue"/> changes.</summary>
        public event EventHandler ValueChanged;

        /// <summary>Raised when the mask becomes complete.</summary>
        public event EventHandler MaskCompleted;

        public static readonly DependencyProperty ValueChangedCommandProperty =
            DependencyProperty.Register(nameof(ValueChangedCommand), typeof(ICommand), typeof(SpMaskedTextBox),
                new PropertyMetadata(null));

        public static readonly DependencyProperty MaskCompletedCommandProperty =
            DependencyProperty.Register(nameof(MaskCompletedCommand), typeof(ICommand), typeof(SpMaskedTextBox),
                new PropertyMetadata(null));

        public static readonly DependencyProperty MoveFocusOnCompletedProperty =
            DependencyProperty.Register(nameof(MoveFocusOnCompleted), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false));

        // ===== read-only state =====

        private static readonly DependencyPropertyKey IsMaskCompletedKey =
            DependencyProperty.RegisterReadOnly(nameof(IsMaskCompleted), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false));
        /// <summary>
        /// Public handle of the read-only property, used for binding and triggers; writing needs
        /// IsMaskCompletedKey.
        /// </summary>
        public static readonly DependencyProperty IsMaskCompletedProperty = IsMaskCompletedKey.DependencyProperty;

        private static readonly DependencyPropertyKey IsMaskFullKey =
            DependencyProperty.RegisterReadOnly(nameof(IsMaskFull), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false));
        public static readonly DependencyProperty IsMaskFullProperty = IsMaskFullKey.DependencyProperty;

        private static readonly DependencyPropertyKey ShowPlaceholderKey =
            DependencyProperty.RegisterReadOnly(nameof(ShowPlaceholder), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false));
        public static readonly DependencyProperty ShowPlaceholderProperty = ShowPlaceholderKey.DependencyProperty;

        private static readonly DependencyPropertyKey ShowClearKey =
            DependencyProperty.RegisterReadOnly(nameof(ShowClear), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false));
        public static readonly DependencyProperty ShowClearProperty = ShowClearKey.DependencyProperty;

        private static readonly DependencyPropertyKey ShowHeaderKey =
            DependencyProperty.RegisterReadOnly(nameof(ShowHeader), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false));
        public static readonly DependencyProperty ShowHeaderProperty = ShowHeaderKey.DependencyProperty;

        private static readonly DependencyPropertyKey ShowErrorKey =
            DependencyProperty.RegisterReadOnly(nameof(ShowError), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false));
        public static readonly DependencyProperty ShowErrorProperty = ShowErrorKey.DependencyProperty;

        private static readonly DependencyPropertyKey ShowFloatingLabelKey =
            DependencyProperty.RegisterReadOnly(nameof(ShowFloatingLabel), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false));
        public static readonly DependencyProperty ShowFloatingLabelProperty = ShowFloatingLabelKey.DependencyProperty;

        private static readonly DependencyPropertyKey IsFloatingKey =
            DependencyProperty.RegisterReadOnly(nameof(IsFloating), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false));
        public static readonly DependencyProperty IsFloatingProperty = IsFloatingKey.DependencyProperty;

        private static readonly DependencyPropertyKey ShowHelperKey =
            DependencyProperty.RegisterReadOnly(nameof(ShowHelper), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false));
        public static readonly DependencyProperty ShowHelperProperty = ShowHelperKey.DependencyProperty;

        private static readonly DependencyPropertyKey ShowLeadingViewKey =
            DependencyProperty.RegisterReadOnly(nameof(ShowLeadingView), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false));
        public static readonly DependencyProperty ShowLeadingViewProperty = ShowLeadingViewKey.DependencyProperty;

        private static readonly DependencyPropertyKey ShowTrailingViewKey =
            DependencyProperty.RegisterReadOnly(nameof(ShowTrailingView), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false));
        public static readonly DependencyProperty ShowTrailingViewProperty = ShowTrailingViewKey.DependencyProperty;

        private static readonly DependencyPropertyKey CharacterCountTextKey =
            DependencyProperty.RegisterReadOnly(nameof(CharacterCountText), typeof(string), typeof(SpMaskedTextBox),
                new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty CharacterCountTextProperty = CharacterCountTextKey.DependencyProperty;

        private static readonly DependencyPropertyKey IsCounterErrorKey =
            DependencyProperty.RegisterReadOnly(nameof(IsCounterError), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false));
        public static readonly DependencyProperty IsCounterErrorProperty = IsCounterErrorKey.DependencyProperty;

        static SpMaskedTextBox()
        {
            // Points the default style key at this type, so the theme style for SpMaskedTextBox
            // applies instead of the TextBox style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SpMaskedTextBox),
                new FrameworkPropertyMetadata(typeof(SpMaskedTextBox)));
        }

        // ===== rule resolution =====

        private IEnumerable<MaskRule> AllRules()
        {
            // Global rules are entered first and custom rules second, so for the same symbol the
            // custom rule overwrites the global one; null entries are skipped.
            var byKey = new Dictionary<char, MaskRule>();
            foreach (var rule in GlobalRules)
            {
                if (rule != null) byKey[rule.Symbol] = rule;
            }

            foreach (var rule in CustomRules)
            {
                if (rule != null) byKey[rule.Symbol] = rule;
            }

            return byKey.Values;
        }

        private void RebuildEngine()
        {
            // The raw content is taken from the old engine without prompts and literals,
            // regardless of ValueFormat; without an engine (no mask, password or numeric mode)
            // Value is used instead.
            var previous = _engine != null ? _engine.ToValue(MaskValueFormat.ExcludePromptAndLiterals) : Value;
            // An empty Mask leaves no engine, and the field behaves as a plain text box.
            _engine = string.IsNullOrEmpty(Mask)
                ? null
                : new MaskEngine(Mask, PromptChar, CultureInfo.CurrentCulture, AllRules());

            // Carries existing content into the new mask, so changing Mask or PromptChar keeps
            // what was typed as far as the new engine accepts it.
            if (_engine != null && !string.IsNullOrEmpty(previous))
            {
                _engine.LoadValue(previous);
            }

            // Rendering writes the new display into Text and the re-exported value into Value.
            RenderFromEngine();
        }
    }
}
