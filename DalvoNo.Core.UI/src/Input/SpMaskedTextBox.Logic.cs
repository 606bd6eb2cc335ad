/*
 * Runs the control in three modes that share the TextBox's Text. In mask mode a MaskEngine owns
 * the edited cells. In password mode the _password buffer holds the real characters and Text shows
 * only bullets. In numeric mode the decimal NumberValue is edited. Keyboard, paste and cut
 * handlers take input, apply it to the active store, then write it back into Text and Value
 * through SetGuarded or RenderFromEngine; both raise _suppress so the resulting change callbacks
 * return early instead of feeding back. Renders end in UpdateStateProperties, which recomputes the
 * read-only template flags and detects mask completion, and edits end in RaiseValueChanged.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DalvoNo.Core.UI.Input
{
    public partial class SpMaskedTextBox
    {
        /// <summary>
        /// Null when Mask is empty and whenever password or numeric mode is on; every method checks
        /// for null and falls back to plain-text or mode-specific handling.
        /// </summary>
        private MaskEngine _engine;
        private bool _suppress;       // re-entrancy guard: TextBox <-> engine <-> Value
        /// <summary>
        /// Records that AutomationProperties.Name was set by UpdateAutomationName, so later header
        /// or label changes may overwrite it while a name set locally by the host is left alone.
        /// </summary>
        private bool _autoNameApplied;
        /// <summary>
        /// Raised while SyncValidationState writes HasError and ErrorMessage, so a nested
        /// validation notification during those writes returns at once.
        /// </summary>
        private bool _syncingValidation;
        /// <summary>
        /// True only while typed or pasted characters are applied and rendered, so OnMaskCompleted
        /// moves focus for user-driven completion but not when Value is loaded from a binding.
        /// </summary>
        private bool _userInput;
        /// <summary>
        /// Template part found in OnApplyTemplate; kept so its Click handler can be detached when
        /// the template is applied again.
        /// </summary>
        private ButtonBase _clearButton;
        /// <summary>
        /// Created lazily by the ClearCommand getter and reused afterwards.
        /// </summary>
        private ICommand _clearCommand;

        // ===== password / PIN rendering =====

        private bool IsPasswordMode => IsPassword && !IsNumericMode;

        /// <summary>
        /// Entering password mode drops the engine and copies the current Value into the buffer;
        /// leaving clears the buffer and rebuilds the engine, and with _engine already null
        /// RebuildEngine seeds itself from Value.
        /// </summary>
        private void OnPasswordModeChanged()
        {
            if (IsPasswordMode)
            {
                _engine = null;
                LoadPassword(Value);
            }
            else
            {
                _password.Clear();
                RebuildEngine();
            }
        }

        /// <summary>
        /// Replaces the buffer with a value coming from outside (a Value change or a mode switch)
        /// and shows its bullets; Value itself is not written, since it already holds this string.
        /// </summary>
        private void LoadPassword(string incoming)
        {
            _password.Clear();
            if (!string.IsNullOrEmpty(incoming))
            {
                _password.Append(incoming);
            }
            RenderBullets();
            UpdateStateProperties();
        }

        /// <summary>
        /// Used after the buffer changes: shows the bullets, then writes the buffer into Value
        /// guarded, so OnValueChanged does not reload the buffer from the value it just received.
        /// </summary>
        private void RenderPassword()
        {
            RenderBullets();
            string v = _password.ToString();
            if (!string.Equals(Value, v, StringComparison.Ordinal))
            {
                SetGuarded(ValueProperty, v);
            }
            UpdateStateProperties();
        }

        private void RenderBullets()
        {
            // One PasswordChar per buffered character, so a four-character buffer shows four
            // bullets; Text positions therefore map one to one onto buffer indices.
            string bullets = new string(PasswordChar, _password.Length);
            if (!string.Equals(Text, bullets, StringComparison.Ordinal))
            {
                SetGuarded(TextProperty, bullets);
            }
        }

        /// <summary>
        /// Inserts typed or pasted text into the buffer at the caret, replacing any selection
        /// first; because Text is one bullet per character, SelectionStart and CaretIndex can be
        /// used directly as buffer indices.
        /// </summary>
        private void HandlePasswordInput(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return;
            }

            int caret = SelectionLength > 0 ? SelectionStart : CaretIndex;
            if (SelectionLength > 0)
            {
                _password.Remove(SelectionStart, SelectionLength);
                caret = SelectionStart;
            }

            // Keeps the insertion point inside the buffer, so StringBuilder.Insert never gets an
            // index past its end.
            if (caret > _password.Length)
            {
                caret = _password.Length;
            }

            foreach (char c in input)
            {
                // Control characters from Enter, Tab or multi-line pastes are dropped and do not
                // count toward MaxLength.
                if (c == '\r' || c == '\n' || c == '\t')
                {
                    continue;
                }

                // MaxLength 0 means no limit. Otherwise insertion stops at the limit and the rest
                // of the input is dropped: with MaxLength 4, "12" buffered and "345" pasted at the
                // end, the buffer becomes "1234".
                if (MaxLength > 0 && _password.Length >= MaxLength)
                {
                    break;
                }

                _password.Insert(caret, c);
                caret++;
            }

            // Rendering comes before SetCaret, so the caret is clamped against the new bullet
            // count rather than the old one.
            RenderPassword();
            SetCaret(caret);
            RaiseValueChanged();
        }

        /// <summary>
        /// Removes the selection, or one character before the caret (Backspace) or at it (Delete);
        /// at the start or end of the buffer nothing changes, and the method returns without
        /// rendering or raising ValueChanged.
        /// </summary>
        private void HandlePasswordDelete(bool backspace)
        {
            int caret;
            if (SelectionLength > 0)
            {
                caret = SelectionStart;
                _password.Remove(SelectionStart, SelectionLength);
            }
            else if (backspace)
            {
                caret = CaretIndex;
                if (caret <= 0)
                {
                    return;
                }

                _password.Remove(caret - 1, 1);
                caret--;
            }
            else
            {
                caret = CaretIndex;
                if (caret >= _password.Length)
                {
                    return;
                }

                _password.Remove(caret, 1);
            }

            RenderPassword();
            SetCaret(caret);
            RaiseValueChanged();
        }

        // ===== value =====

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Handles Value set by code or a binding. Guarded writes are ignored, and so is
            // numeric mode, where NumberValue is the source of truth; otherwise the new string is
            // routed into the active store and Text is re-rendered.
            var box = (SpMaskedTextBox)d;
            if (box._suppress || box.IsNumericMode)
            {
                return;
            }

            string value = (string)e.NewValue;
            if (box.IsPasswordMode)
            {
                box.LoadPassword(value);
            }
            else if (box._engine == null)
            {
                // Without a mask, Text mirrors Value directly; null becomes an empty string.
                box.SetGuarded(TextProperty, value ?? string.Empty);
                box.UpdateStateProperties();
            }
            else
            {
                // The engine parses the incoming string into its cells, and RenderFromEngine then
                // writes Value back in ValueFormat when the engine's form differs from the
                // incoming string.
                box._engine.LoadValue(value);
                box.RenderFromEngine();
            }

            box.RaiseValueChanged();
        }

        // ===== numeric (decimal) mode =====

        private bool IsNumericMode => InputMode == SpInputMode.Numeric;

        /// <summary>
        /// Numeric mode drops the engine and shows NumberValue formatted; switching back rebuilds
        /// the engine, which, with _engine null, takes its previous content from Value.
        /// </summary>
        private void OnInputModeChanged()
        {
            if (IsNumericMode)
            {
                _engine = null;
                ShowFormattedNumber();
            }
            else
            {
                RebuildEngine();
            }
        }

        private static void OnNumberValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // While focused the ungrouped editable form is shown so typing can continue;
            // unfocused, the grouped display form is used.
            var box = (SpMaskedTextBox)d;
            if (box._suppress || !box.IsNumericMode)
            {
                return;
            }

            if (box.IsKeyboardFocusWithin)
            {
                box.ShowEditableNumber();
            }
            else
            {
                box.ShowFormattedNumber();
            }

            box.RaiseValueChanged();
        }

        /// <summary>
        /// DecimalDigits or UseGroupSeparator changed: only an unfocused field is reformatted, so
        /// text being edited is not rewritten under the caret.
        /// </summary>
        private void OnNumberFormatChanged()
        {
            if (IsNumericMode && !IsKeyboardFocusWithin)
            {
                ShowFormattedNumber();
            }
        }

        /// <summary>
        /// MinValue or MaxValue changed: an existing value is clamped at once. For example,
        /// NumberValue 150 with MaxValue set to 100 becomes 100.
        /// </summary>
        private void OnNumberConstraintsChanged()
        {
            if (!IsNumericMode)
            {
                return;
            }

            if (NumberValue.HasValue)
            {
                decimal clamped = Clamp(NumberValue.Value);
                if (clamped != NumberValue.Value)
                {
                    SetGuarded(NumberValueProperty, clamped);
                }
            }

            if (!IsKeyboardFocusWithin)
            {
                ShowFormattedNumber();
            }
        }

        /// <summary>Clamps to [MinValue, MaxValue].</summary>
        private decimal Clamp(decimal value)
        {
            // The minimum is applied before the maximum, so when MinValue exceeds MaxValue the
            // result is MaxValue: with Min 10, Max 5 and value 3, the value becomes 10 and then 5.
            if (MinValue.HasValue && value < MinValue.Value)
            {
                value = MinValue.Value;
            }

            if (MaxValue.HasValue && value > MaxValue.Value)
            {
                value = MaxValue.Value;
            }

            return value;
        }

        /// <summary>
        /// Display formatting always uses the current UI culture.
        /// </summary>
        private CultureInfo NumberCulture => CultureInfo.CurrentCulture;

        /// <summary>
        /// "N" adds the culture's group separators and "F" does not; a negative DecimalDigits is
        /// treated as 0. For 1234.5 with two digits under en-US, "N2" gives "1,234.50" and "F2"
        /// gives "1234.50".
        /// </summary>
        private string FormatNumber(decimal value, bool grouping)
        {
            int digits = DecimalDigits < 0 ? 0 : DecimalDigits;
            string standardFormat = (grouping && UseGroupSeparator ? "N" : "F") + digits.ToString();
            return value.ToString(standardFormat, NumberCulture);
        }

        private void ShowFormattedNumber()
        {
            // Null shows as empty text; grouping is requested here, and UseGroupSeparator can
            // still turn it off inside FormatNumber.
            string text = NumberValue.HasValue ? FormatNumber(NumberValue.Value, true) : string.Empty;
            if (!string.Equals(Text, text, StringComparison.Ordinal))
            {
                SetGuarded(TextProperty, text);
            }

            UpdateStateProperties();
        }

        private void ShowEditableNumber()
        {
            // The ungrouped form is used while focused, so the text also satisfies
            // IsPartialNumber, which rejects group separators.
            string text = NumberValue.HasValue ? FormatNumber(NumberValue.Value, false) : string.Empty;
            if (!string.Equals(Text, text, StringComparison.Ordinal))
            {
                SetGuarded(TextProperty, text);
            }

            UpdateStateProperties();
        }

        private void OnNumericTextChanged()
        {
            // Each text change is parsed; empty or unparsable text maps to null.
            decimal? parsed = TryParseNumber(Text, out decimal value) ? value : null;
            if (parsed != NumberValue)
            {
                // live-update the bound value while typing,
                // but never clamp or reformat mid-edit
                SetGuarded(NumberValueProperty, parsed);
            }

            UpdateStateProperties();
            RaiseValueChanged();
        }

        /// <summary>
        /// Runs on focus loss: parses the text, clamps it to the bounds and reformats it for
        /// display.
        /// </summary>
        private void CommitNumber()
        {
            decimal? committed = TryParseNumber(Text, out decimal value)
                ? Clamp(value)
                : null;

            // Only when a bound exists is empty or invalid text replaced. For example, with
            // MinValue 1, empty text and an old value of 5 the result is 5, and with no old value
            // Clamp(0) gives 1. Without bounds, empty text commits null.
            if (committed == null && (MinValue.HasValue || MaxValue.HasValue))
            {
                // empty/invalid on commit falls back to the old value (or zero), clamped
                committed = Clamp(NumberValue ?? 0m);
            }

            if (committed != NumberValue)
            {
                SetGuarded(NumberValueProperty, committed);
            }

            ShowFormattedNumber();
            RaiseValueChanged();
        }

        /// <summary>
        /// Builds the text as it would look after the input replaces the current selection, then
        /// checks it against the partial-number grammar; returning false makes the caller cancel
        /// the keystroke.
        /// </summary>
        private bool IsNumericInsertAllowed(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return true;
            }

            int start = SelectionStart;
            int length = SelectionLength;
            string current = Text ?? string.Empty;
            // Start and length are pulled back inside the current text, so both Substring calls
            // stay in range.
            if (start > current.Length)
            {
                start = current.Length;
            }

            if (start + length > current.Length)
            {
                length = current.Length - start;
            }

            string candidate = current.Substring(0, start) + input + current.Substring(start + length);
            return IsPartialNumber(candidate);
        }

        /// <summary>Grammar allowing every intermediate state: [-] digits [ (.|,) digits ].</summary>
        private bool IsPartialNumber(string s)
        {
            // Empty text, a lone "-" and a trailing separator such as "12." are accepted as states
            // on the way to a number.
            if (string.IsNullOrEmpty(s))
            {
                return true;
            }

            int i = 0;
            // A minus sign is allowed only as the first character; one anywhere else reaches the
            // final else branch and is rejected.
            if (s[i] == '-')
            {
                if (!AllowNegative)
                {
                    return false;
                }

                i++;
            }

            bool seenSeparator = false;
            int fraction = 0;
            for (; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= '0' && c <= '9')
                {
                    if (seenSeparator)
                    {
                        fraction++;
                    }
                }
                else if (c == '.' || c == ',')
                {
                    // With DecimalDigits 0 or less any separator is rejected, and so is a second
                    // separator: "1.2.3" fails.
                    if (DecimalDigits <= 0 || seenSeparator)
                    {
                        return false;
                    }

                    seenSeparator = true;
                }
                else
                {
                    return false;
                }
            }

            // Fraction length is capped: with DecimalDigits 2, "-12,5" passes and "1.234" fails.
            return fraction <= DecimalDigits;
        }

        /// <summary>Tolerant parse for both localized ("1 065,50") and invariant
        /// ("1065.50") text; false when there is no usable number.</summary>
        private static bool TryParseNumber(string text, out decimal value)
        {
            value = 0m;
            // Null, empty and whitespace-only text are not numbers.
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // The culture parse is tried first without group marks, so a separator is never
            // merged as grouping; grouped text such as "1,234.5" goes to the fallback below.
            if (decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value))
            {
                return true;
            }

            // Fallback: keeps digits and minus signs, maps both separators to '.', and drops
            // everything else, such as spaces or non-breaking group marks. For example, "1 065,50"
            // becomes "1065.50".
            var normalized = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c >= '0' && c <= '9')
                {
                    normalized.Append(c);
                }
                else if (c == '-')
                {
                    normalized.Append('-');
                }
                else if (c == '.' || c == ',')
                {
                    normalized.Append('.');   // last separator wins as the decimal point
                }
            }

            string candidate = normalized.ToString();
            // These leftovers carry no digits, so they are rejected before parsing.
            if (candidate.Length == 0 || candidate == "-" || candidate == ".")
            {
                return false;
            }

            // if several separators survived, the last one is the decimal point
            int decimalPoint = candidate.LastIndexOf('.');
            // Every separator before the last is treated as grouping and removed: "1,234.5"
            // becomes "1.234.5" and then "1234.5".
            if (decimalPoint >= 0)
            {
                candidate = candidate.Substring(0, decimalPoint).Replace(".", string.Empty)
                            + "." + candidate.Substring(decimalPoint + 1);
            }

            // Only a leading sign is allowed here, so a minus inside the digits, as in "12-3",
            // makes the parse return false.
            return decimal.TryParse(candidate,
                NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Writes the engine's display string into Text and its formatted value into Value while
        /// _suppress is raised, so OnTextChanged and OnValueChanged do not reload the engine from
        /// their own output. SetCurrentValue keeps any host bindings on these properties.
        /// </summary>
        private void RenderFromEngine()
        {
            if (_engine == null)
            {
                UpdateStateProperties();
                return;
            }

            _suppress = true;
            try
            {
                // Prompt characters are shown while focused, or always when HidePromptOnLeave is
                // off. An unfocused empty mask with HidePromptOnLeave shows no text at all, which
                // lets the placeholder appear.
                bool showPrompt = IsKeyboardFocusWithin || !HidePromptOnLeave;
                string display = !IsKeyboardFocusWithin && HidePromptOnLeave && _engine.IsEmpty
                    ? string.Empty
                    : _engine.ToDisplay(showPrompt);

                if (!string.Equals(Text, display, StringComparison.Ordinal))
                {
                    SetCurrentValue(TextProperty, display);
                }

                string formattedValue = _engine.ToValue(ValueFormat);
                if (!string.Equals(Value, formattedValue, StringComparison.Ordinal))
                {
                    SetCurrentValue(ValueProperty, formattedValue);
                }
            }
            finally
            {
                _suppress = false;
            }

            // Called after _suppress is lowered, so a completion event raised from here runs with
            // normal change handling.
            UpdateStateProperties();
        }

        /// <summary>
        /// Re-exports the value after a ValueFormat change without touching Text; without an engine
        /// there is nothing to convert.
        /// </summary>
        private void PushValue()
        {
            if (_engine == null)
            {
                return;
            }

            string v = _engine.ToValue(ValueFormat);
            if (!string.Equals(Value, v, StringComparison.Ordinal))
            {
                SetGuarded(ValueProperty, v);
            }
        }

        /// <summary>
        /// Recomputes every read-only template flag from the current mode, text and focus. The old
        /// IsMaskCompleted is read before the new value is written, which is how a rising edge into
        /// completion is detected.
        /// </summary>
        private void UpdateStateProperties()
        {
            bool completed = IsMaskCompleted;
            // Without an engine the field always counts as complete, and as full whenever Text is
            // not empty.
            bool complete = _engine == null || _engine.IsComplete;
            bool full = _engine == null ? !string.IsNullOrEmpty(Text) : _engine.IsFull;
            bool empty = _engine == null ? string.IsNullOrEmpty(Text) : _engine.IsEmpty;
            bool focused = IsKeyboardFocusWithin;

            SetValue(IsMaskCompletedKey, complete);
            SetValue(IsMaskFullKey, full);
            bool floatingEnabled = ShowFloatingLabel;
            // The placeholder shows only when the field is empty, unfocused and has no floating
            // label, and Placeholder has text.
            SetValue(ShowPlaceholderKey, empty && !focused && !floatingEnabled && !string.IsNullOrEmpty(Placeholder));
            SetValue(ShowClearKey, ShowClearButton && IsEnabled && !IsReadOnly && !empty);
            // The label floats while focused, once content exists, or permanently when
            // IsHintAlwaysFloated is set.
            SetValue(IsFloatingKey, floatingEnabled && (focused || !empty || IsHintAlwaysFloated));

            // An error is shown only when it carries a message, and a shown error hides the helper
            // text.
            bool error = HasError && !string.IsNullOrEmpty(ErrorMessage);
            SetValue(ShowErrorKey, error);
            SetValue(ShowHelperKey, ShowHelperText && !error && !string.IsNullOrEmpty(HelperText));

            // Example: CounterMaxLength 0 with a mask of 10 editable cells and 4 filled gives
            // "4/10". Without an engine or a maximum, only the text length is shown, such as "7".
            // Counter overflow is flagged only against an explicit CounterMaxLength.
            int maxText = CounterMaxLength > 0 ? CounterMaxLength : (_engine != null ? _engine.EditCount : 0);
            int current = _engine != null ? _engine.FilledCount : (Text != null ? Text.Length : 0);
            SetValue(CharacterCountTextKey, !ShowCharacterCount
                ? string.Empty
                : maxText > 0 ? current + "/" + maxText : current.ToString());
            SetValue(IsCounterErrorKey, CounterMaxLength > 0 && current > CounterMaxLength);

            // completion fires once, on the rising edge of a non-empty complete mask
            if (_engine != null && complete && !completed && !empty)
            {
                // Reached once per transition: repeated renders of an already complete mask see
                // completed true and skip this.
                OnMaskCompleted();
            }
        }

        /// <summary>
        /// Raises MaskCompleted, runs MaskCompletedCommand with Value as its parameter, and, for
        /// user-driven completion while focused, queues a move to the next control on the
        /// dispatcher, so the move runs after the current input handler returns.
        /// </summary>
        private void OnMaskCompleted()
        {
            MaskCompleted?.Invoke(this, EventArgs.Empty);
            ICommand command = MaskCompletedCommand;
            if (command != null && command.CanExecute(Value))
            {
                command.Execute(Value);
            }

            if (MoveFocusOnCompleted && _userInput && IsKeyboardFocusWithin)
            {
                Dispatcher.BeginInvoke(
                    (Action)(() => MoveFocus(new TraversalRequest(FocusNavigationDirection.Next))));
            }
        }

        /// <summary>
        /// ShowFloatingLabel follows FloatingLabel text, and the label can also supply the
        /// automation name.
        /// </summary>
        private void OnFloatingLabelChanged()
        {
            SetValue(ShowFloatingLabelKey, !string.IsNullOrEmpty(FloatingLabel));
            UpdateStateProperties();
            UpdateAutomationName();
        }

        private void OnHeaderChanged()
        {
            // A string header counts as shown only when non-empty; any other header object counts
            // as shown when it is not null.
            SetValue(ShowHeaderKey, Header is string headerText ? !string.IsNullOrEmpty(headerText) : Header != null);
            UpdateAutomationName();
        }

        /// <summary>
        /// Leaves a local AutomationProperties.Name alone unless this method set it. Priority is
        /// Header (string only), then FloatingLabel, then Placeholder; when all are empty, any name
        /// set earlier remains.
        /// </summary>
        private void UpdateAutomationName()
        {
            if (ReadLocalValue(AutomationProperties.NameProperty) != DependencyProperty.UnsetValue
                && !_autoNameApplied)
            {
                return;
            }

            // WCAG 3.3.2 / 4.1.2: ensure a programmatic name source exists so screen
            // readers announce the field. Only auto-derived from the header/labels.
            // Header is an arbitrary object, so a non-string header contributes no name.
            string name = Header as string;
            if (string.IsNullOrEmpty(name))
            {
                name = FloatingLabel;
            }

            if (string.IsNullOrEmpty(name))
            {
                name = Placeholder;
            }

            if (!string.IsNullOrEmpty(name))
            {
                SetValue(AutomationProperties.NameProperty, name);
                _autoNameApplied = true;
            }
        }

        /// <summary>
        /// Sets a property with _suppress raised, so its change callback and OnTextChanged return
        /// early; finally lowers the flag even if the set throws. SetCurrentValue keeps bindings on
        /// the property.
        /// </summary>
        private void SetGuarded(DependencyProperty property, object value)
        {
            _suppress = true;
            try
            {
                SetCurrentValue(property, value);
            }
            finally
            {
                _suppress = false;
            }
        }

        // ===== user input & keyboard =====

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            // Handles text changes the base TextBox applied itself; guarded writes made by this
            // class return at once.
            base.OnTextChanged(e);
            if (_suppress)
            {
                return;
            }

            if (IsNumericMode)
            {
                OnNumericTextChanged();
                return;
            }

            if (IsPasswordMode)
            {
                // the password buffer drives Value
                return;
            }

            if (_engine != null)
            {
                // In mask mode the whole Text is re-parsed into the engine, then re-rendered in
                // canonical form.
                _engine.LoadValue(Text);
                RenderFromEngine();
            }
            else
            {
                // no mask configured: TextBox acts as a plain text box
                SetGuarded(ValueProperty, Text);
                UpdateStateProperties();
            }

            RaiseValueChanged();
        }

        /// <summary>
        /// Read-only input goes straight to the base TextBox.
        /// </summary>
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            if (IsReadOnly)
            {
                base.OnPreviewTextInput(e);
                return;
            }

            // Numeric mode lets the base TextBox insert allowed input; the resulting text then
            // arrives through OnTextChanged.
            if (IsNumericMode)
            {
                if (!IsNumericInsertAllowed(e.Text))
                {
                    e.Handled = true;
                }

                base.OnPreviewTextInput(e);
                return;
            }

            if (IsPasswordMode)
            {
                // Input is always handled here, so the base TextBox never inserts real characters
                // into the bullet text.
                e.Handled = true;
                HandlePasswordInput(e.Text);
                return;
            }

            if (_engine == null)
            {
                base.OnPreviewTextInput(e);
                return;
            }

            // Mask mode handles the input itself: the base TextBox never inserts, and each
            // character goes through the engine, which reports where the caret goes next.
            e.Handled = true;
            int caret = SelectionLength > 0 ? SelectionStart : CaretIndex;
            if (SelectionLength > 0)
            {
                // A selection is cleared first, from its start to its end position, and typing
                // resumes at its start.
                _engine.Clear(SelectionStart, SelectionStart + SelectionLength);
                caret = SelectionStart;
            }

            // Set around both placing and rendering, because completion is detected inside
            // RenderFromEngine's call to UpdateStateProperties.
            _userInput = true;
            try
            {
                foreach (char c in e.Text)
                {
                    caret = TypeChar(caret, c);
                }

                RenderFromEngine();
            }
            finally
            {
                _userInput = false;
            }

            // The caret is set after rendering, so it is clamped against the newly rendered Text.
            SetCaret(caret);
            RaiseValueChanged();
        }

        /// <summary>
        /// Control characters are ignored. A space, or the prompt character itself, clears the cell
        /// and advances when ResetOnSpace or ResetOnPrompt is set; any other character is handed to
        /// the engine, which returns the next caret position.
        /// </summary>
        private int TypeChar(int caret, char c)
        {
            if (c == '\r' || c == '\n' || c == '\t')
            {
                return caret;
            }

            if ((ResetOnSpace && c == ' ') || (ResetOnPrompt && c == PromptChar))
            {
                _engine.ClearAndAdvance(ref caret);
                return caret;
            }

            _engine.Place(caret, c, out var next);
            return next;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Enter moves focus to the next control only in single-line use; with AcceptsReturn,
            // Enter still reaches the base TextBox.
            if (MoveFocusOnEnter && !AcceptsReturn &&
                (e.Key == Key.Enter || e.Key == Key.Return))
            {
                e.Handled = true;
                MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                return;
            }

            // In password mode Backspace and Delete edit the buffer; arrows and other keys go to
            // the base TextBox.
            if (IsPasswordMode)
            {
                if (!IsReadOnly && (e.Key == Key.Back || e.Key == Key.Delete))
                {
                    e.Handled = true;
                    HandlePasswordDelete(e.Key == Key.Back);
                }
                else
                {
                    base.OnPreviewKeyDown(e);
                }

                return;
            }

            // Without a mask, or when read-only, keys keep the base TextBox behavior.
            if (_engine == null || IsReadOnly)
            {
                base.OnPreviewKeyDown(e);
                return;
            }

            // Backspace is handled through the engine, which decides which cell to clear and moves
            // the caret by reference.
            if (e.Key == Key.Back)
            {
                e.Handled = true;
                int caret;
                if (SelectionLength > 0)
                {
                    _engine.Clear(SelectionStart, SelectionStart + SelectionLength);
                    caret = SelectionStart;
                }
                else
                {
                    caret = CaretIndex;
                    _engine.Backspace(ref caret);
                }

                RenderFromEngine();
                SetCaret(caret);
                RaiseValueChanged();
            }
            else if (e.Key == Key.Delete)
            {
                // Delete clears the selection, or hands the caret position to the engine; the
                // caret itself stays where it was.
                e.Handled = true;
                int caret;
                if (SelectionLength > 0)
                {
                    _engine.Clear(SelectionStart, SelectionStart + SelectionLength);
                    caret = SelectionStart;
                }
                else
                {
                    caret = CaretIndex;
                    _engine.Delete(caret);
                }

                RenderFromEngine();
                SetCaret(caret);
                RaiseValueChanged();
            }
            else
            {
                base.OnPreviewKeyDown(e);
            }
        }

        /// <summary>
        /// Paste is routed by mode: numeric replaces the whole number, password inserts into the
        /// buffer, and mask places characters through the engine.
        /// </summary>
        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (IsNumericMode)
            {
                HandleNumericPaste(e);
                return;
            }

            if (IsPasswordMode)
            {
                // Always cancelled, so the base TextBox never pastes raw text into the bullet
                // display.
                e.CancelCommand();
                if (IsReadOnly || !e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText))
                {
                    return;
                }

                HandlePasswordInput(e.SourceDataObject.GetData(DataFormats.UnicodeText) as string);
                return;
            }

            // Without a mask the paste is not cancelled, so the base TextBox pastes normally.
            if (_engine == null)
            {
                return;
            }

            if (IsReadOnly)
            {
                e.CancelCommand();
                return;
            }

            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText))
            {
                e.CancelCommand();
                return;
            }

            string text = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
            // The built-in paste is cancelled and the characters are fed to the engine like
            // typing, except that ResetOnSpace and ResetOnPrompt are not applied here.
            e.CancelCommand();

            int caret = SelectionLength > 0 ? SelectionStart : CaretIndex;
            if (SelectionLength > 0)
            {
                _engine.Clear(SelectionStart, SelectionStart + SelectionLength);
                caret = SelectionStart;
            }

            _userInput = true;
            try
            {
                if (!string.IsNullOrEmpty(text))
                {
                    foreach (char c in text)
                    {
                        if (c == '\r' || c == '\n' || c == '\t')
                        {
                            continue;
                        }

                        _engine.Place(caret, c, out caret);
                    }
                }

                RenderFromEngine();
            }
            finally
            {
                _userInput = false;
            }

            SetCaret(caret);
            RaiseValueChanged();
        }

        /// <summary>
        /// The whole clipboard text is parsed as one number and replaces the content rather than
        /// being inserted at the caret. It is then clamped, shown in editable form and selected;
        /// unparsable text is dropped silently.
        /// </summary>
        private void HandleNumericPaste(DataObjectPastingEventArgs e)
        {
            if (IsReadOnly || !e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText))
            {
                e.CancelCommand();
                return;
            }

            string text = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
            e.CancelCommand();
            if (!TryParseNumber(text, out decimal value))
            {
                return;
            }

            value = Clamp(value);
            _userInput = true;
            try
            {
                SetGuarded(NumberValueProperty, value);
                ShowEditableNumber();
            }
            finally
            {
                _userInput = false;
            }

            SelectAll();
            RaiseValueChanged();
        }

        private void OnCanCut(object sender, CanExecuteRoutedEventArgs e)
        {
            // Cut is unavailable with no selection, when read-only, or in password mode.
            e.CanExecute = SelectionLength > 0 && !IsReadOnly && !IsPasswordMode;
            e.Handled = true;
        }

        private void OnCut(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            if (SelectionLength == 0 || IsReadOnly)
            {
                return;
            }

            try
            {
                // Clipboard access can throw when another process holds the clipboard; the catch
                // below lets the cut remove the text anyway.
                Clipboard.SetText(SelectedText);
            }
            catch
            {
                // clipboard busy — still remove the characters
            }

            int start = SelectionStart;
            if (_engine != null)
            {
                // In mask mode the selected cells are emptied and Text is re-rendered, so literals
                // stay in place.
                _engine.Clear(start, start + SelectionLength);
                RenderFromEngine();
                SetCaret(start);
            }
            else
            {
                // Not guarded, so OnTextChanged syncs Value or NumberValue and raises ValueChanged.
                SetCurrentValue(TextProperty, Text.Remove(start, SelectionLength));
                // Only the caret is restored here.
                CaretIndex = start;
                // ValueChanged was already raised by OnTextChanged.
                return;
            }

            RaiseValueChanged();
        }

        // ===== clear button =====

        public override void OnApplyTemplate()
        {
            // The old button's handler is removed before the new template part is looked up, so
            // applying a template again does not leave duplicate Click handlers.
            base.OnApplyTemplate();
            if (_clearButton != null)
            {
                _clearButton.Click -= OnClearClick;
            }

            _clearButton = GetTemplateChild(PartClear) as ButtonBase;
            if (_clearButton != null)
            {
                _clearButton.Click += OnClearClick;
            }
        }

        /// <summary>
        /// After a successful clear, focus returns to the field, and in mask mode the caret goes to
        /// the first empty editable cell.
        /// </summary>
        private void OnClearClick(object sender, RoutedEventArgs e)
        {
            if (!ClearContent())
            {
                return;
            }

            Focus();
            if (_engine != null)
            {
                SetCaret(_engine.FirstEmptyEdit());
            }
        }

        /// <summary>
        /// Returns false when read-only or disabled. Numeric mode clears NumberValue and Text under
        /// the guard and raises ValueChanged itself; other modes set Value unguarded, so
        /// OnValueChanged reloads the active store and raises ValueChanged.
        /// </summary>
        private bool ClearContent()
        {
            if (IsReadOnly || !IsEnabled)
            {
                return false;
            }

            if (IsNumericMode)
            {
                SetGuarded(NumberValueProperty, null);
                SetGuarded(TextProperty, string.Empty);
                UpdateStateProperties();
                RaiseValueChanged();
                return true;
            }

            SetCurrentValue(ValueProperty, string.Empty);
            return true;
        }

        // ===== validation =====

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // A change in WPF's Validation.HasError triggers a sync into HasError and
            // ErrorMessage.
            base.OnPropertyChanged(e);
            if (e.Property == Validation.HasErrorProperty)
            {
                SyncValidationState();
            }
        }

        private void OnValidationErrorEvent(object sender, ValidationErrorEventArgs e)
        {
            SyncValidationState();
        }

        /// <summary>
        /// Copies Validation.HasError and the first error's content into HasError and ErrorMessage;
        /// a null content leaves the message empty. Does nothing when SyncErrorFromValidation is
        /// off.
        /// </summary>
        private void SyncValidationState()
        {
            if (!SyncErrorFromValidation || _syncingValidation)
            {
                return;
            }

            _syncingValidation = true;
            try
            {
                bool hasError = Validation.GetHasError(this);
                string message = string.Empty;
                if (Validation.GetErrors(this).Count > 0 && Validation.GetErrors(this)[0].ErrorContent != null)
                {
                    message = Validation.GetErrors(this)[0].ErrorContent.ToString();
                }

                SetCurrentValue(HasErrorProperty, hasError);
                SetCurrentValue(ErrorMessageProperty, message);
            }
            finally
            {
                _syncingValidation = false;
            }
        }

        // ===== focus behavior =====

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            // Numeric mode switches to the ungrouped editable text on focus; SelectAll is queued
            // on the dispatcher and runs after this handler returns.
            base.OnGotKeyboardFocus(e);
            if (IsNumericMode)
            {
                ShowEditableNumber();
                if (SelectAllOnFocus)
                {
                    Dispatcher.BeginInvoke(SelectAll);
                }

                return;
            }

            // Re-render now that the field is focused, so prompt characters become visible.
            RenderFromEngine();
            if (_engine == null)
            {
                return;
            }

            if (SelectAllOnFocus)
            {
                Dispatcher.BeginInvoke(SelectAll);
            }
            else if (_engine.IsEmpty)
            {
                // In an empty mask without select-all, the caret is put on the first editable
                // cell.
                SetCaret(_engine.FirstEmptyEdit());
            }
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            if (IsNumericMode)
            {
                // Leaving a numeric field commits, clamps and regroups the text.
                CommitNumber();
                return;
            }

            // Re-render unfocused, which can hide prompts or blank an empty mask according to
            // HidePromptOnLeave.
            RenderFromEngine();
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            // With SelectAllOnFocus, the first click only focuses the field and is marked handled,
            // so the TextBox does not process that click further.
            if (SelectAllOnFocus && !IsKeyboardFocusWithin)
            {
                Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clamps to 0 through Text.Length, then collapses the selection there: caret 12 on a
        /// 10-character text becomes 10.
        /// </summary>
        private void SetCaret(int caret)
        {
            int length = Text != null ? Text.Length : 0;
            if (caret < 0)
            {
                caret = 0;
            }

            if (caret > length)
            {
                caret = length;
            }

            Select(caret, 0);
        }

        /// <summary>
        /// Raises ValueChanged, then runs ValueChangedCommand with the Value string as its
        /// parameter, in every mode.
        /// </summary>
        private void RaiseValueChanged()
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
            ICommand command = ValueChangedCommand;
            if (command != null && command.CanExecute(Value))
            {
                command.Execute(Value);
            }
        }

        // ===== ICommand helper =====

        private sealed class RelayCommand : ICommand
        {
            /// <summary>
            /// Minimal ICommand over delegates; a null predicate makes CanExecute always true.
            /// </summary>
            private readonly Action<object> _execute;
            private readonly Predicate<object> _canExecute;

            public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);
            public void Execute(object parameter) => _execute(parameter);
            public event EventHandler CanExecuteChanged
            {
                // CanExecuteChanged is forwarded to CommandManager.RequerySuggested, so WPF
                // re-queries CanExecute when its command manager requests it.
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }
        }
    }
}
