/*
 * A view model for one row of a search filter over TModel. The row holds a property chosen from a
 * shared list, an operator from those that suit that property's type, and a value kept as text.
 * The Boolean, numeric, date and enum editors all read and write that same text. Changing the
 * property resets the value, recomputes the editor kind and rebuilds the operator list. Changing
 * the operator or value starts a debounced validation that sets ValidationErrorMessage, and that
 * message gates the command that hands this criterion to the search callback. A
 * FixedCriterionDefinition locks parts of the row at construction, and Dispose cancels any pending
 * validation.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DalvoNo.Core.Searching
{
    /// <summary>
    /// TModel only types the callback and names the model in the constructor's error; all property
    /// metadata comes from the PropertyNode list passed in.
    /// </summary>
    public class SearchCriterion<TModel> : BindableBase, IDisposable where TModel : class
    {
        /// <summary>
        /// The caller's collection reference is kept, not copied, so SearchableProperties reflects
        /// whatever the owner adds or removes later.
        /// </summary>
        private readonly ObservableCollection<PropertyNode> _allSearchableProperties;
        /// <summary>
        /// Invoked with this criterion when SearchThisCriterionCommand runs; the constructor
        /// rejects null.
        /// </summary>
        private readonly Func<SearchCriterion<TModel>, Task> _executeSingleSearchCallback;
        /// <summary>
        /// Replaced on every validation request; cancelling the previous one makes sure only the
        /// most recent edit inside the debounce window updates the message.
        /// </summary>
        private CancellationTokenSource? _validationCts;

        /// <summary>
        /// Typing three characters 100 ms apart cancels the first two delays, so validation runs
        /// once, 350 ms after the last key.
        /// </summary>
        private const int ValidationDebounceMs = 350;

        /// <summary>
        /// A pattern match running longer than 150 ms yields an "exceeded allowed time" message
        /// instead of a verdict.
        /// </summary>
        private const int RegexPatternTimeoutMs = 150;

        /// <summary>
        /// Execute awaits the callback and CanExecute is CanExecuteSearch; it is re-queried through
        /// ObservesProperty and through the explicit RaiseCanExecuteChanged calls in the setters.
        /// </summary>
        public ICommand SearchThisCriterionCommand { get; }

        /// <summary>
        /// Cleared and refilled in place by UpdateApplicableOperators, so bindings keep the same
        /// collection instance.
        /// </summary>
        public ObservableCollection<OperatorDisplayItem> ApplicableOperators { get; } = [];

        private bool _isPropertyFixed;
        /// <summary>
        /// No change notification is raised; in the shown code only the constructor sets it, before
        /// the first property assignment.
        /// </summary>
        public bool IsPropertyFixed
        {
            get { return _isPropertyFixed; }
            private set { _isPropertyFixed = value; } // Typically set at construction
        }

        private bool _isOperatorFixed;
        public bool IsOperatorFixed
        {
            get { return _isOperatorFixed;}
            private set { _isOperatorFixed = value; }
        }

        private bool _isValueFixed;
        public bool IsValueFixed
        {
            get { return _isValueFixed; }
            private set { _isValueFixed = value; }
        }

        private bool _isLogicalOperatorFixed;
        public bool IsLogicalOperatorFixed
        {
            get { return _isLogicalOperatorFixed; }
            private set { _isLogicalOperatorFixed = value; }
        }

        private IReadOnlyList<string>? _orAlsoPropertyPaths;
        /// <summary>
        /// Copied from the fixed definition; stays null for criteria built without one.
        /// </summary>
        public IReadOnlyList<string>? OrAlsoPropertyPaths
        {
            get { return _orAlsoPropertyPaths; }
            private set { _orAlsoPropertyPaths = value; }
        }
        private PropertyNode? _selectedProperty;
        public PropertyNode? SelectedProperty
        {
            get => _selectedProperty;
            set
            {
                // A fixed property accepts exactly one non-null assignment (the constructor's
                // lookup); later sets are ignored without any notification.
                if (IsPropertyFixed && _selectedProperty != null) return;
                if (SetProperty(ref _selectedProperty, value))
                {
                    if (!IsValueFixed)
                    {
                        // The old text may not fit the new property's type; assigning it also
                        // starts validation.
                        SearchValue = string.Empty; // resets values
                    }
                    // If a suggestion was selected, its setter additionally writes an empty
                    // SearchValue.
                    SelectedSuggestedValue = null; // resets suggested values

                    RaisePropertyChanged(nameof(SelectedPropertyMaxLength));
                    RaisePropertyChanged(nameof(IsSuggestedListAvailable));
                    RaisePropertyChanged(nameof(IsFreeTextInputAvailable));
                    RaisePropertyChanged(nameof(CurrentSuggestedValues));
                    UpdateEditorKindNotifications(); // The property path changed, so the backing type (and therefore editor) may have changed
                    UpdateApplicableOperators();
                    ((DelegateCommandBase)SearchThisCriterionCommand).RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Null and -1 both map to 0, e.g. UIMaxLength 50 gives 50 and -1 gives 0.
        /// </summary>
        public int SelectedPropertyMaxLength => SelectedProperty?.UIMaxLength is int maxLength && maxLength != -1 ? maxLength : 0;

        private SearchOperator _selectedOperator;
        public SearchOperator SelectedOperator
        {
            get { return _selectedOperator; }
            set
            {
                // Once a fixed operator holds a non-default value it cannot change; the enum's
                // default value counts as unset here and in UpdateApplicableOperators.
                if (IsOperatorFixed && _selectedOperator != default) return;
                if (SetProperty(ref _selectedOperator, value))
                {
                    RaisePropertyChanged(nameof(IsSearchValueInputVisible));
                    // Fire-and-forget: the method returns at once and the message changes only
                    // after the debounce delay.
                    ValidateSearchValueAsync();
                    ((DelegateCommandBase)SearchThisCriterionCommand).RaiseCanExecuteChanged();
                }
            }
        }
        private string? _searchValue;
        /// <summary>
        /// The single stored value; every typed editor value is derived from this text, hence the
        /// three notifications below.
        /// </summary>
        public string? SearchValue
        {
            get { return _searchValue; }
            set
            {

                // A fixed value accepts its first non-null assignment (the definition's
                // InitialValue) and ignores every later one.
                if (IsValueFixed && _searchValue != null) return;
                if (SetProperty(ref _searchValue, value))
                {
                    RaisePropertyChanged(nameof(BooleanSearchValue));
                    RaisePropertyChanged(nameof(NumericSearchValue));
                    RaisePropertyChanged(nameof(DateSearchValue));
                    ValidateSearchValueAsync();
                    ((DelegateCommandBase)SearchThisCriterionCommand).RaiseCanExecuteChanged();
                }
            }
        }

        private object? _selectedSuggestedValue;
        public object? SelectedSuggestedValue
        {
            get => _selectedSuggestedValue;
            set
            {
                if (IsValueFixed && _selectedSuggestedValue != null) return;
                // Only KeyValuePair<object, string> matches the pattern below and contributes its
                // key, e.g. (3, "Gold") gives "3"; any other non-null object contributes its
                // ToString text.
                if (SetProperty(ref _selectedSuggestedValue, value))
                {
                    // Any selection updates the editable search box
                    if (value is KeyValuePair<object, string> kvp) SearchValue = kvp.Key?.ToString() ?? string.Empty;
                    else if (value != null) SearchValue = value.ToString();
                    else SearchValue = string.Empty;
                }
            }
        }


        private string? _validationErrorMessage;
        /// <summary>
        /// Null and empty both mean valid to IsValid; the public setter lets callers inject
        /// messages too.
        /// </summary>
        public string? ValidationErrorMessage
        {
            get { return _validationErrorMessage; }
            set
            {
                if (SetProperty(ref _validationErrorMessage, value))
                {
                    ((DelegateCommandBase)SearchThisCriterionCommand).RaiseCanExecuteChanged();
                }
            }
        }

        private LogicalOperator _logicalOperatorToNext;
        public LogicalOperator LogicalOperatorToNext
        {
            get => _logicalOperatorToNext;
            set
            {
                // When fixed, every write is ignored, even the first, so the constructor assigns
                // the backing field directly.
                if (IsLogicalOperatorFixed) return;
                SetProperty(ref _logicalOperatorToNext, value);
            }
        }
        /// <summary>
        /// Plain flag without notification; the constructor sets it and owners may reassign it.
        /// </summary>
        private bool _isFirstCriterion;
        public bool IsFirstCriterion
        {
            get { return _isFirstCriterion; }
            set { _isFirstCriterion = value; }
        }

        /// <summary>
        /// Only IsNull and IsNotNull need no value.
        /// </summary>
        public bool IsSearchValueInputVisible => IsValueNeededForOperator(SelectedOperator);

        public bool IsSuggestedListAvailable => SelectedProperty?.UISuggestedValues?.Any() == true;
        /// <summary>
        /// No suggestions gives true; suggestions with the FromSuggestedList or BooleanToggle hint
        /// give false; any other hint gives true; a fixed value always gives false. When false,
        /// validation skips the required, length and regex checks.
        /// </summary>
        public bool IsFreeTextInputAvailable =>
            !IsValueFixed &&
            (!IsSuggestedListAvailable || (SelectedProperty?.UIInputHint != UserInputHint.FromSuggestedList &&
                                           SelectedProperty?.UIInputHint != UserInputHint.BooleanToggle));
        public IEnumerable<object>? CurrentSuggestedValues => SelectedProperty?.UISuggestedValues;

        public ObservableCollection<PropertyNode> SearchableProperties => _allSearchableProperties;

        /// <summary>The .NET type values are edited against — the collection's element
        /// type for object-graph collection criteria. Null when no property is selected.</summary>
        private Type? EffectiveValueType
        {
            get
            {
                PropertyNode? node = SelectedProperty;
                if (node == null) return null;
                Type valueType = node.PropertyType;
                // A FullPath without a dot marks a top-level collection, which is edited by
                // element type, e.g. a List<string> gives string; dotted collection paths keep
                // PropertyType.
                if (node.IsCollection && node.CollectionElementType != null && !node.FullPath.Contains('.'))
                {
                    valueType = node.CollectionElementType;   // object-graph collections: operate on the element
                }
                // Unwrapping nullables lets int? pick the numeric editor and DateOnly? the date
                // editor.
                return Nullable.GetUnderlyingType(valueType) ?? valueType;
            }
        }

        /// <summary>
        /// Enum is tested first, then bool, dates, then the listed numeric types; anything else,
        /// such as string or Guid, or no selected property, falls back to Text.
        /// </summary>
        public SearchEditorKind EditorKind
        {
            get
            {
                Type? t = EffectiveValueType;
                if (t == null) return SearchEditorKind.Text;
                if (t.IsEnum) return SearchEditorKind.Enum;
                if (t == typeof(bool)) return SearchEditorKind.Boolean;
                if (t == typeof(DateTime) || t == typeof(DateTimeOffset) || t == typeof(DateOnly))
                {
                    return SearchEditorKind.Date;
                }
                if (t == typeof(decimal) || t == typeof(double) || t == typeof(float) || t == typeof(int) || t == typeof(uint) || t == typeof(long) || t == typeof(ulong) || t == typeof(short) || t == typeof(ushort) || t == typeof(byte) || t == typeof(sbyte))
                {
                    return SearchEditorKind.Numeric;
                }
                return SearchEditorKind.Text;
            }
        }

        public bool IsTextEditor => EditorKind == SearchEditorKind.Text;
        public bool IsNumericEditor => EditorKind == SearchEditorKind.Numeric;
        public bool IsDateEditor => EditorKind == SearchEditorKind.Date;
        public bool IsBooleanEditor => EditorKind == SearchEditorKind.Boolean;
        public bool IsEnumEditor => EditorKind == SearchEditorKind.Enum;

        /// <summary>
        /// Each choice's Value is the member name; Display prefers its DescriptionAttribute text. A
        /// new list is built on every read, and non-enum types yield an empty array.
        /// </summary>
        public IReadOnlyList<EnumChoice> EnumChoices
        {
            get
            {
                Type? t = EffectiveValueType;
                if (t == null || !t.IsEnum) return Array.Empty<EnumChoice>();
                return Enum.GetNames(t).Select(n => new EnumChoice
                {
                    Value = n,
                    Display = DescriptionOrName(t, n)
                }).ToList();
            }
        }

        /// <summary>
        /// GetField finds the enum member's field by name, e.g. a member Gold marked
        /// [Description("Gold tier")] gives "Gold tier", and without the attribute gives "Gold".
        /// </summary>
        private static string DescriptionOrName(Type enumType, string name)
        {
            FieldInfo? f = enumType.GetField(name);
            DescriptionAttribute? d = f == null ? null : Attribute.GetCustomAttribute(f, typeof(DescriptionAttribute)) as DescriptionAttribute;
            return d == null ? name : d.Description;
        }

        /// <summary>Synthetic boolean for bool editing only. Empty or unparsable input reads null.</summary>
        public bool? BooleanSearchValue
        {
            get
            {
                // bool.TryParse ignores case, so "true" and "TRUE" both read true; anything else
                // reads null while the text is kept.
                if (bool.TryParse(SearchValue, out bool b)) return b;
                return null;
            }
            // Writes "True" or "False", or empty for null.
            set => SearchValue = value.HasValue
                ? (value.Value ? System.Boolean.TrueString : System.Boolean.FalseString)
                : string.Empty;
        }

        public decimal? NumericSearchValue
        {
            get
            {
                // Invariant culture with NumberStyles.Number accepts forms such as "1,234.50";
                // unparsable text reads null, so the numeric editor shows empty while SearchValue
                // keeps the text.
                if (decimal.TryParse(SearchValue, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal d)) return d;
                return null;
            }
            // Written back invariantly, e.g. 1234.5m becomes "1234.5".
            set => SearchValue = value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>Minimum fraction digits for the numeric field: 2 for decimal/double/float,
        /// 0 for every integral type.</summary>
        public int NumericDecimalDigits
        {
            get
            {
                Type? t = EffectiveValueType;
                return (t == typeof(decimal) || t == typeof(double) || t == typeof(float)) ? 2 : 0;
            }
        }

        public DateTime? DateSearchValue
        {
            get
            {
                if (DateTime.TryParse(SearchValue, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d)) return d;
                return null;
            }
            set
            {
                // A DateOnly property stores the date part only; other date types use the
                // round-trip "O" format, which keeps time and kind.
                if (!value.HasValue) { SearchValue = string.Empty; return; }
                SearchValue = EffectiveValueType == typeof(DateOnly)
                    ? value.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                    : value.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Every member listed depends on EffectiveValueType, so all must be re-read whenever the
        /// selected property changes.
        /// </summary>
        private void UpdateEditorKindNotifications()
        {
            RaisePropertyChanged(nameof(EditorKind));
            RaisePropertyChanged(nameof(IsTextEditor));
            RaisePropertyChanged(nameof(IsNumericEditor));
            RaisePropertyChanged(nameof(IsDateEditor));
            RaisePropertyChanged(nameof(IsBooleanEditor));
            RaisePropertyChanged(nameof(IsEnumEditor));
            RaisePropertyChanged(nameof(EnumChoices));
            RaisePropertyChanged(nameof(NumericDecimalDigits));
            RaisePropertyChanged(nameof(BooleanSearchValue));
            RaisePropertyChanged(nameof(NumericSearchValue));
            RaisePropertyChanged(nameof(DateSearchValue));
        }
        /// <summary>
        /// Fixed flags are set before the first property, operator and value assignments, so each
        /// setter guard still lets that first write through and locks afterwards.
        /// </summary>
        public SearchCriterion(ObservableCollection<PropertyNode> allSearchableProperties, Func<SearchCriterion<TModel>, Task> executeSingleSearchCallback, FixedCriterionDefinition? definition, bool isFirst = false)
        {
            _allSearchableProperties = allSearchableProperties; // Assign first
            _executeSingleSearchCallback = executeSingleSearchCallback ?? throw new ArgumentNullException(nameof(executeSingleSearchCallback));
            IsFirstCriterion = isFirst;

            // SearchValue is not observed here; its setter raises CanExecuteChanged itself.
            SearchThisCriterionCommand = new DelegateCommand(
                async () => await ExecuteSingleSearchAsync(), // Execute delegate
                CanExecuteSearch) // CanExecute delegate
                .ObservesProperty(() => SelectedProperty)
                .ObservesProperty(() => SelectedOperator)
                .ObservesProperty(() => ValidationErrorMessage);

            if (definition != null)
            {
                IsPropertyFixed = true;
                IsOperatorFixed = definition.IsOperatorFixed;
                IsValueFixed = definition.IsValueFixed;
                IsLogicalOperatorFixed = true; // Typically, join logic is also fixed for background

                OrAlsoPropertyPaths = definition.OrAlsoPropertyPaths;
                // Exact FullPath match; the setter runs UpdateApplicableOperators, so
                // ApplicableOperators is filled before the check below.
                SelectedProperty = SearchableProperties.FirstOrDefault(p => p.FullPath == definition.PropertyPath);

                if (SelectedProperty == null)
                {
                    throw new ArgumentException($"FixedCriterionDefinition PropertyPath '{definition.PropertyPath}' not found in searchable properties for model {typeof(TModel).Name}.");
                }
                SearchOperator initialOp = definition.InitialOperator;
                // An inapplicable initial operator is replaced by the first applicable one even
                // when the operator is fixed, because it is still at its default at this point. An
                // empty list keeps initialOp.
                if (ApplicableOperators.Any() && !ApplicableOperators.Any(a => a.Operator == initialOp))
                {
                    Console.WriteLine($"Warning: FixedCriterionDefinition for '{definition.PropertyPath}' specified initial operator '{definition.InitialOperator}' which is not applicable by DefaultSuggestions. Using first available operator.");
                    SelectedOperator = ApplicableOperators.FirstOrDefault()?.Operator ?? SearchOperator.Equals;
                }
                else SelectedOperator = initialOp;

                // InitialValue is turned into text via ToString, e.g. 5 becomes "5"; with a fixed
                // value this first write becomes permanent.
                if (definition.InitialValue != null) SearchValue = definition.InitialValue.ToString();

                // Written to the field because the setter ignores every write once
                // IsLogicalOperatorFixed is true.
                _logicalOperatorToNext = definition.LogicalOperatorToNext;
            }
            else
            {
                IsPropertyFixed = false;
                IsOperatorFixed = false;
                IsValueFixed = false;
                IsLogicalOperatorFixed = false;
                // Choosing the first property cascades into the operator list and value reset;
                // with no properties, the operator list is refreshed directly so the operator
                // becomes Equals.
                if (SearchableProperties.Any()) SelectedProperty = SearchableProperties.First();
                else UpdateApplicableOperators();
            }
        }

        /// <summary>
        /// Public so owners can apply the same rule that drives IsSearchValueInputVisible.
        /// </summary>
        public bool IsValueNeededForOperator(SearchOperator op)
        {
            return op != SearchOperator.IsNull && op != SearchOperator.IsNotNull;
        }
        private void UpdateApplicableOperators()
        {
            ApplicableOperators.Clear();
            if (SelectedProperty != null)
            {
                // True only for a collection whose element type, with any nullable wrapper
                // removed, is in ExpressionBuilder.SimpleTypes or is an enum, and which has no
                // child nodes. For example, a List<string> of tags gives true, while a collection
                // of entities with children gives false.
                bool supportsAnyComparison =
                    SelectedProperty.IsCollection && SelectedProperty.CollectionElementType != null &&
                    (ExpressionBuilder.SimpleTypes.Contains(Nullable.GetUnderlyingType(SelectedProperty.CollectionElementType) ?? SelectedProperty.CollectionElementType) ||
                     (Nullable.GetUnderlyingType(SelectedProperty.CollectionElementType) ?? SelectedProperty.CollectionElementType).IsEnum) &&
                    !SelectedProperty.Children.Any(); // property of project selection of collection type like Movies.Actor which is no longer collection
                // Operators are chosen from PropertyType, not EffectiveValueType, with the flag
                // above widening the set for simple-element collections.
                var suggested = SearchOperatorHelper.GetApplicableOperators(SelectedProperty.PropertyType, supportsAnyComparison);
                foreach (var opEnum in suggested)
                {
                    ApplicableOperators.Add(new OperatorDisplayItem { Operator = opEnum, DisplayName = SearchOperatorHelper.GetDescription(opEnum) });
                }
            }
            // A free operator is kept if still offered, otherwise replaced by the first offered
            // one; e.g. Contains on a string property becomes the first operator after switching
            // to an int property. If it is kept, the notification is re-raised so bindings re-read
            // it against the rebuilt list.
            if (!IsOperatorFixed)
            {
                bool currentSelectedOperatorIsValidForNewOptions = ApplicableOperators.Any(a => a.Operator == SelectedOperator);
                if (SelectedOperator == default || (ApplicableOperators.Any() && !currentSelectedOperatorIsValidForNewOptions))
                {
                    SelectedOperator = ApplicableOperators.FirstOrDefault()?.Operator ?? SearchOperator.Equals;
                }
                else if (!ApplicableOperators.Any() && SelectedProperty == null) SelectedOperator = SearchOperator.Equals;
                else RaisePropertyChanged(nameof(SelectedOperator));
            }
            else
            {
                // A fixed operator is never changed here; at most a console warning is written.
                if (SelectedProperty != null && ApplicableOperators.Any())
                {
                    bool isFixedOperatorValidForThisProperty = ApplicableOperators.Any(a => a.Operator == SelectedOperator);
                    if (!isFixedOperatorValidForThisProperty)
                    {
                        Console.WriteLine($"Warning: Fixed operator {SearchOperatorHelper.GetDescription(SelectedOperator)} ({SelectedOperator}) might not be applicable to property {SelectedProperty.FullPath} based on inferred operators. Proceeding with fixed.");
                    }
                }
            }
        }

        /// <summary>
        /// Awaited inside the command's async lambda, so callback exceptions surface there.
        /// </summary>
        private async Task ExecuteSingleSearchAsync()
        {
            if (_executeSingleSearchCallback != null)
            {
                await _executeSingleSearchCallback(this);
            }
        }

        /// <summary>
        /// Cancelling the previous source makes its pending Task.Delay throw TaskCanceledException,
        /// which the catch swallows; the check after the delay covers a cancel that lands just as
        /// the delay completes. A fixed value leaves the message untouched.
        /// </summary>
        private async void ValidateSearchValueAsync()
        {
            if (IsValueFixed) return;

            try
            {

                _validationCts?.Cancel();
                _validationCts = new CancellationTokenSource();
                CancellationToken token = _validationCts.Token;
                await Task.Delay(ValidationDebounceMs, token);

                if (token.IsCancellationRequested)
                {
                    return;
                }

                UpdateValidationMessage();
            }
            catch (TaskCanceledException)
            {
            }
        }

        private bool CanExecuteSearch()
        {
            // Immediate check: e.g. Equals with empty or whitespace text is blocked at once, while
            // other errors depend on the debounced message, which can lag 350 ms behind edits.
            if (IsValueNeededForOperator(SelectedOperator) && !IsValueFixed && string.IsNullOrWhiteSpace(SearchValue)) return false;


            // Format must be assured (SearchOperator might not have suggestions)
            return IsValid();
        }

        private void UpdateValidationMessage()
        {
            if (IsValueFixed)
            {
                ValidationErrorMessage = string.Empty; // Value is pre-validated by definition
                return;
            }
            string? value = SearchValue;
            PropertyNode? selectedProp = SelectedProperty;
            SearchOperator op = SelectedOperator;
            string errorMessage = string.Empty;

            if (selectedProp == null)
            {
                ValidationErrorMessage = string.Empty;
                return;
            }

            // Whatever its name, the flag only suppresses the "required" error for Contains,
            // StartsWith and EndsWith on string properties; length and regex checks still apply to
            // non-empty text.
            bool isStringTypeProperty = selectedProp.PropertyType == typeof(string);
            bool skipMinMaxLengthBecauseWildCards = false;
            if (isStringTypeProperty)
            {
                if (op == SearchOperator.Contains || op == SearchOperator.StartsWith || op == SearchOperator.EndsWith)
                {
                    skipMinMaxLengthBecauseWildCards = true;
                }
            }

            bool requiresValue = IsValueNeededForOperator(op);

            // Whitespace-only text counts as missing here, e.g. "   " with Equals on a property
            // shown as Name gives "Name is required.".
            if (requiresValue && IsFreeTextInputAvailable && !skipMinMaxLengthBecauseWildCards && string.IsNullOrWhiteSpace(value))
            {
                errorMessage = $"{selectedProp.UIDisplayName} is required.";
            }
            else if (requiresValue && IsFreeTextInputAvailable && !string.IsNullOrEmpty(value))
            {
                // Zero or negative limits disable the check, e.g. UIMinLength 3 with "ab" gives
                // the "at least 3 characters" message; the checks are ordered min, max, regex, and
                // only the first failure is reported.
                if (selectedProp.UIMinLength > 0 && value.Length < selectedProp.UIMinLength)
                {
                    errorMessage = $"{selectedProp.UIDisplayName} must be at least {selectedProp.UIMinLength} characters.";
                }
                else if (selectedProp.UIMaxLength > 0 && value.Length > selectedProp.UIMaxLength)
                {
                    errorMessage = $"{selectedProp.UIDisplayName} must be no more than {selectedProp.UIMaxLength} characters.";
                }
                else if (!string.IsNullOrEmpty(selectedProp.UIRegexPattern))
                {
                    try
                    {
                        // IsMatch succeeds on a match anywhere in the text unless the pattern is
                        // anchored.
                        if (!Regex.IsMatch(value, selectedProp.UIRegexPattern, RegexOptions.None, TimeSpan.FromMilliseconds(RegexPatternTimeoutMs)))
                        {
                            errorMessage = $"{selectedProp.UIDisplayName} format is invalid.";
                        }
                    }
                    catch (RegexMatchTimeoutException)
                    {
                        errorMessage = $"{selectedProp.UIDisplayName} check exceeded allowed time.";
                    }
                    catch (ArgumentException ex)
                    {
                        // A malformed pattern surfaces as a message that includes the regex
                        // parser's text rather than as an exception.
                        errorMessage = $"Invalid regex pattern for {selectedProp.UIDisplayName}: {ex.Message}";

                    }
                }
            }
            // Empty when no rule failed, which IsValid treats as valid.
            ValidationErrorMessage = errorMessage;
        }
        /// <summary>
        /// Runs through the same debounce, so the message is updated later, not when this returns.
        /// </summary>
        public void ValidateSearchValue() => ValidateSearchValueAsync();

        /// <summary>
        /// Reads the last computed message, which can be stale until a pending validation finishes.
        /// </summary>
        public bool IsValid()
        {
            // If the value is fixed (e.g., from background context), it's considered valid by this check.
            if (IsValueFixed) return true;

            return string.IsNullOrEmpty(ValidationErrorMessage);
        }

        public void Dispose()
        {
            // Cancel and dispose the CancellationTokenSource if it exists
            _validationCts?.Cancel();
            // Cancelling first makes any pending delay end, so a disposed criterion does not
            // update its message afterwards.
            _validationCts?.Dispose();
        }
    }
}
