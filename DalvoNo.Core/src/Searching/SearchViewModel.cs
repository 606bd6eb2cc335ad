using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions; // Required for Expression<Func<T, bool>>
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Mvvm;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Globalization;

namespace DalvoNo.Core.Searching
{
    /// <summary>
    /// ViewModel for the generic, reusable search window component.
    /// It manages search criteria, property discovery, and LINQ predicate generation.
    /// </summary>
    /// <typeparam name="TModel">The primary model type for the search.</typeparam>
    public partial class SearchViewModel<TModel> : BindableBase, IDisposable where TModel : class
    {
        // EF Core and Context Management (according to project guidelines)
        private readonly Func<DbContext> _dbContextFactory;

        // Optional fixed criterion definitions
        private readonly List<FixedCriterionDefinition>? _fixedCriterionDefinitions;

        // Optional LINQ expression to solidify the search
        private Expression<Func<TModel, bool>>? _injectedAndPredicate;

        // The final LINQ expression generated from the UI criteria
        private Expression<Func<TModel, bool>>? _generatedLinqPredicate;

        // --- Public Read-Only Properties for MVVM Binding ---

        /// <summary>
        /// Gets the name of the generic model type being searched.
        /// </summary>
        public string ModelTypeName => typeof(TModel).Name;

        /// <summary>
        /// Gets or sets an optional LINQ expression to be ANDed with any UI-driven search predicate.
        /// </summary>
        public Expression<Func<TModel, bool>>? InjectedAndPredicate
        {
            get => _injectedAndPredicate;
            set
            {
                if (SetProperty(ref _injectedAndPredicate, value))
                {
                    (SearchAllCriteriaCommand as DelegateCommandBase)?.RaiseCanExecuteChanged(); // Update command's CanExecute state
                }
            }
        }

        /// <summary>
        /// Gets the final LINQ expression generated based on all active search criteria.
        /// This is exposed publicly for the parent window to consume.
        /// </summary>
        public Expression<Func<TModel, bool>>? GeneratedLinqPredicate
        {
            get => _generatedLinqPredicate;
            private set => SetProperty(ref _generatedLinqPredicate, value);
        }

        /// <summary>
        /// Notifies subscribers when a new LINQ predicate has been generated.
        /// </summary>
        public event EventHandler? LinqPredicateGenerated;

        /// <summary>
        /// Gets the collection of current search criteria. This collection is dynamic
        /// and can be restricted by _fixedCriterionDefinitions.
        /// </summary>
        public ObservableCollection<SearchCriterion<TModel>> SearchCriteria { get; }

        /// <summary>
        /// Gets the full list of discoverable properties for the model type.
        /// </summary>
        public ObservableCollection<PropertyNode> AllSearchableProperties { get; }

        /// <summary>
        /// Gets the list of available logical operators (AND, OR).
        /// </summary>
        public ObservableCollection<LogicalOperator> AllLogicalOperators { get; }

        /// <summary>
        /// Gets the collection of search results to be displayed in the data grid.
        /// </summary>
        public ObservableCollection<TModel> SearchResults { get; }

        /// <summary>
        /// Indicates if the user is allowed to dynamically add or remove criteria rows.
        /// This is false if searching on a fixed property list.
        /// </summary>
        public bool AllowAddingRemovingCriteria => _fixedCriterionDefinitions == null || !_fixedCriterionDefinitions.Any();

        // --- Commands ---

        public ICommand AddCriterionCommand { get; }
        public ICommand RemoveCriterionCommand { get; }
        public ICommand SearchAllCriteriaCommand { get; }
        public ICommand ResetCommand { get; }

        /// <summary>
        /// Public constructor for the generic SearchViewModel.
        /// </summary>
        /// <param name="dbContextFactory">A factory function to create DbContext instances.</param>
        /// <param name="fixedCriterionDefinitionsFactory">Optional factory for fixed, pre-defined search criteria.</param>
        public SearchViewModel(
            Func<DbContext> dbContextFactory,
            FixedCriterionDefinitionsFactory<TModel>? fixedCriterionDefinitionsFactory = null)
        {
            SearchCriteria = new ObservableCollection<SearchCriterion<TModel>>();
            AllSearchableProperties = new ObservableCollection<PropertyNode>();
            AllLogicalOperators = new ObservableCollection<LogicalOperator>();
            SearchResults = new ObservableCollection<TModel>();

            _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
            _fixedCriterionDefinitions = fixedCriterionDefinitionsFactory?.GetFixedCriterionDefinitions();

            // Initialize properties after dependencies are ready
            InitializeProperties();
            // This must run after InitializeProperties, because it only adds fixed paths that
            // auto-discovery did not already find. Running it earlier would create duplicate
            // nodes.
            LoadFixedCriteriaProperties();

            // Initialize commands
            AddCriterionCommand = new DelegateCommand(AddCriterion_Execute, CanAddCriterion);
            RemoveCriterionCommand = new DelegateCommand<SearchCriterion<TModel>?>(RemoveCriterion_Execute, CanRemoveCriterion)
                .ObservesProperty(() => SearchCriteria.Count); // Execution order matters due to ui showing this rely on command state (enabled/disabled)
            SearchAllCriteriaCommand = new DelegateCommand(ExecuteSearchAllCriteria, CanExecuteSearchAllCriteria);
            ResetCommand = new DelegateCommand(Reset);

            // Subscribe to collection changes to manage property changed subscriptions
            SearchCriteria.CollectionChanged += SearchCriteria_CollectionChanged;

            // Called last so the CollectionChanged handler and the commands it re-raises already
            // exist when the first rows are added.
            AddInitialSearchCriteria(); // Add initial search criterion
        }

        /// <summary>
        /// Resets the search and refreshes the search results.
        /// </summary>
        private void Reset()
        {
            // The injected filter is cleared as well, so a caller must set it again after Reset.
            InjectedAndPredicate = null;
            GeneratedLinqPredicate = null;
            SearchResults.Clear();
            AddInitialSearchCriteria();
            LinqPredicateGenerated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Adds the first criterion or enforces fixed criteria rows based on injected configuration.
        /// </summary>
        private void AddInitialSearchCriteria()
        {
            // Clearing raises CollectionChanged with a Reset action and no OldItems, so the
            // cleared criteria are neither unsubscribed nor disposed here.
            SearchCriteria.Clear();

            if (_fixedCriterionDefinitions != null && _fixedCriterionDefinitions.Any())
            {
                // Criteria from Fixed Configuration Provider
                for (int i = 0; i < _fixedCriterionDefinitions.Count; i++)
                {
                    FixedCriterionDefinition def = _fixedCriterionDefinitions[i];
                    // In fixed mode there is exactly one row per definition, in definition order,
                    // and only index 0 is flagged as first.
                    SearchCriterion<TModel> newCriterion = new SearchCriterion<TModel>(AllSearchableProperties, OnSelectedPropertyChanged, def, isFirst: (i == 0));
                    SearchCriteria.Add(newCriterion);
                }

                RaisePropertyChanged(nameof(AllowAddingRemovingCriteria)); // Notify UI of property change
                (AddCriterionCommand as DelegateCommandBase)?.RaiseCanExecuteChanged(); // Update add command
                (RemoveCriterionCommand as DelegateCommandBase)?.RaiseCanExecuteChanged(); // Update remove command
            }
            else
            {
                // Standard dynamic behavior
                AddCriterion_Execute();
            }
        }

        /// <summary>
        /// Iterates through criteria and updates which one is flagged as IsFirstCriterion.
        /// </summary>
        private void UpdateFirstCriterionFlag()
        {
            for (int i = 0; i < SearchCriteria.Count; i++)
            {
                SearchCriteria[i].IsFirstCriterion = (i == 0);
            }
        }

        /// <summary>
        /// Handles the PropertyChanged event of the nested SearchCriterion objects.
        /// This is the critical method for subscribing to changes in individual search criteria.
        /// </summary>
        /// <param name="sender">The sender of the event (the SearchCriterion object).</param>
        /// <param name="e">The property changed event arguments.</param>
        private void OnSearchCriterionPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Notify the SearchAllCriteriaCommand to re-evaluate its CanExecute state
            // when any property that might affect the search validity changes.
            if (e.PropertyName == nameof(SearchCriterion<TModel>.SearchValue) ||
                e.PropertyName == nameof(SearchCriterion<TModel>.SelectedOperator) ||
                e.PropertyName == nameof(SearchCriterion<TModel>.SelectedProperty) ||
                e.PropertyName == nameof(SearchCriterion<TModel>.IsValueFixed))
            {
                (SearchAllCriteriaCommand as DelegateCommandBase)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Initializes the list of searchable properties based on the TModel type
        /// and populates the list of all available LogicalOperators.
        /// </summary>
        private void InitializeProperties()
        {
            AllSearchableProperties.Clear();
            AllLogicalOperators.Clear();

            using DbContext context = _dbContextFactory();
            // Scan properties using the ModelPropertyScanner utility
            List<PropertyNode> allProperties = ModelPropertyScanner.FlattenPropertyGraph(
                ModelPropertyScanner.GetPropertyGraph<TModel>(context.Model, 5))
                    .Where(IsCollectionPropertyNodeWithDirectlySupportedType)
                    .OrderBy(p => p.UIDisplayName)
                    .ThenBy(p => p.FullPath)
                    .ToList();

            foreach (PropertyNode prop in allProperties)
            {
                AllSearchableProperties.Add(prop);
            }
            // Populate available logical operators
            foreach (LogicalOperator op in Enum.GetValues(typeof(LogicalOperator)))
            {
                AllLogicalOperators.Add(op);
            }
        }

        /// <summary>
        /// Determines if a property's underlying type is one that should be
        /// presented to the user as a searchable field in the UI, i.e. an enum or a type
        /// explicitly supported in <see cref="ExpressionBuilder"/>
        /// </summary>
        /// <param name="type">The property's C# type.</param>
        /// <returns>True if the property type should be searchable; otherwise, false.</returns>
        private bool IsSearchablePropertyWithAllowedType(Type? type)
        {
            if (type == null)
            {
                return false;
            }

            Type underlyingType = Nullable.GetUnderlyingType(type) ?? type;

            return underlyingType.IsEnum || ExpressionBuilder.SimpleTypes.Contains(underlyingType);
        }

        /// <summary>
        /// Pre-selects and locks searchable properties if they are pre-configured.
        /// Uses the generic ModelPropertyScanner to handle validation and lookup.
        /// </summary>
        private void LoadFixedCriteriaProperties()
        {
            if (_fixedCriterionDefinitions == null)
            {
                return;
            }

            foreach (FixedCriterionDefinition def in _fixedCriterionDefinitions)
            {
                if (string.IsNullOrEmpty(def.PropertyPath))
                {
                    continue;
                }

                // Check if the graph already contains the node from discovery
                if (AllSearchableProperties.Any(p => p.FullPath == def.PropertyPath))
                {
                    continue; // Already found in auto-discovery
                }

                // Find node by path and add it to AllSearchableProperties
                PropertyNode? customNode = ModelPropertyScanner.BuildNodeFromPath(typeof(TModel), def.PropertyPath);
                if (customNode != null)
                {
                    AllSearchableProperties.Add(customNode);
                }
            }
        }

        /// <summary>
        /// Executes the command to add a new search criterion row to the UI.
        /// </summary>
        private void AddCriterion_Execute()
        {
            // In fixed mode this is a no-op, so AddInitialSearchCriteria leaves no rows when the
            // fixed list is empty but non-null only if the check below differs; an empty list
            // counts as dynamic mode and gets one row.
            if (!AllowAddingRemovingCriteria)
            {
                return;
            }

            // The new RHS UI (text box/combo) is created by binding in the View XAML.
            // We just need to add the data model instance (SearchCriterion).
            SearchCriterion<TModel> newCriterion = new SearchCriterion<TModel>(AllSearchableProperties, OnSelectedPropertyChanged, null, isFirst: SearchCriteria.Count == 0);
            SearchCriteria.Add(newCriterion);
            // The CollectionChanged subscription will handle command re-evaluation.
        }

        /// <summary>
        /// Determines if the AddCriterionCommand can execute.
        /// </summary>
        private bool CanAddCriterion()
        {
            return AllowAddingRemovingCriteria;
        }

        /// <summary>
        /// Determines if the RemoveCriterionCommand can execute. Always allows removal unless it's the very last one.
        /// </summary>
        private bool CanRemoveCriterion(SearchCriterion<TModel>? criterionToRemove)
        {
            if (!AllowAddingRemovingCriteria)
            {
                return false; // Criterion cannot be removed if we have fixed filters
            }

            // At least one dynamic row always remains. The row passed in does not matter for this
            // check.
            return SearchCriteria.Count > 1;
        }

        /// <summary>
        /// Executes the command to remove a specific search criterion row.
        /// </summary>
        private void RemoveCriterion_Execute(SearchCriterion<TModel>? criterionToRemove)
        {
            if (!AllowAddingRemovingCriteria || criterionToRemove == null)
            {
                return;
            }

            SearchCriteria.Remove(criterionToRemove);
            // The row is removed before Dispose, so CollectionChanged unsubscribes the handler
            // while the object is still usable.
            criterionToRemove.Dispose(); // Important for resource cleanup
                                         // The CollectionChanged subscription will handle command re-evaluation.
        }

        /// <summary>
        /// Determines if the SearchAllCriteriaCommand can execute. It should be disabled
        /// if any criterion is invalid, unless that criterion simply has no search value provided.
        /// </summary>
        /// <returns>True if all criteria are valid or left empty; otherwise, false.</returns>
        private bool CanExecuteSearchAllCriteria()
        {
            // If there are no criteria, then after executing the search
            // the user will be asked by a prompt that there can't be an empty search
            if (!SearchCriteria.Any())
            {
                return true;
            }

            // Disable if any individual criterion is invalid and not merely left empty
            bool areAllCriteriaValid = SearchCriteria.All(
                c => c.IsValid() ||
                    IsSearchCriterionInvalidButSearchValueWasNotProvided(c)
            );

            return areAllCriteriaValid;
        }

        /// <summary>
        /// Runs from an async void command handler, which catches and reports an exception thrown
        /// by the query.
        /// </summary>
        private async Task BuildGeneratedLinqPredicateAsync()
        {
            // This re-checks the command guard because the command can still run after criteria
            // change without CanExecute being re-raised. Rows that only lack a value are allowed
            // through and skipped later.
            if (!CanExecuteSearchAllCriteria())
            {
                // Get the first invalid criterion to provide a specific message
                SearchCriterion<TModel>? firstInvalidCriterion
                    = SearchCriteria.FirstOrDefault(c => !c.IsValid() && !IsSearchCriterionInvalidButSearchValueWasNotProvided(c));
                if (firstInvalidCriterion != null)
                {
                    _ = MessageBox.Show(
                        $"Please review your criteria.\n\nInvalid Property or Value:\n{firstInvalidCriterion.SelectedProperty?.FullPath}\n\nError: {firstInvalidCriterion.ValidationErrorMessage}",
                        "Invalid Search Criteria",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                }

                // On every failure path the published predicate is reset to just the injected
                // filter, or null, and subscribers are notified. Results are not reloaded, so
                // SearchResults keeps the previous search.
                GeneratedLinqPredicate = BuildOptionalyAndedPredicate(null);
                LinqPredicateGenerated?.Invoke(this, EventArgs.Empty);
                return;
            }

            Expression<Func<TModel, bool>>? combinedPredicate = null; // Initialize combined expression
            Expression<Func<TModel, bool>>? currentGroupPredicate = null; // Expression for the current AND group being built

            // Criteria are folded left to right into OR-ed groups of AND-ed terms, so AND binds
            // tighter than OR. Example: A AND B OR C AND D OR E gives (A && B) || (C && D) || E.
            for (int i = 0; i < SearchCriteria.Count; i++)
            {
                SearchCriterion<TModel> criterion = SearchCriteria[i];

                if (IsSearchCriterionInvalidButSearchValueWasNotProvided(criterion))
                {
                    continue;
                }

                if (!criterion.IsValid())
                {
                    _ = MessageBox.Show(
                        $"Please review your criteria.\n\nInvalid Property or Value:\n{criterion.SelectedProperty?.FullPath}\n\nError: {criterion.ValidationErrorMessage}",
                        "Invalid Search Criteria",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );

                    GeneratedLinqPredicate = BuildOptionalyAndedPredicate(null);
                    LinqPredicateGenerated?.Invoke(this, EventArgs.Empty);
                    return;
                }

                Expression<Func<TModel, bool>>? expression = BuildExpression(criterion);
                if (expression == null)
                {
                    string error = !string.IsNullOrEmpty(criterion.ValidationErrorMessage)
                        ? criterion.ValidationErrorMessage
                        : "Unable to build search expression.";
                    _ = MessageBox.Show(
                        $"Please review your criteria.\n\nInvalid Property or Value:\n{criterion.SelectedProperty?.FullPath}\n\nError: {error}",
                        "Invalid Search Criteria",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );

                    GeneratedLinqPredicate = BuildOptionalyAndedPredicate(null);
                    LinqPredicateGenerated?.Invoke(this, EventArgs.Empty);
                    return;
                }

                // Logic for combining expressions based on LogicalOperatorToNext:
                // We want to build A AND (B OR C) OR D (like SQL).
                if (currentGroupPredicate == null)
                {
                    // first criterion or part of an OR sequence that started a new group
                    currentGroupPredicate = expression;
                }
                else
                {
                    // criterion is joined by AND to the preceding criterion
                    // that is prev criterion uses AND (&&) to next criterion)
                    if (SearchCriteria[i - 1].LogicalOperatorToNext == LogicalOperator.And)
                    {
                        currentGroupPredicate = PredicateBuilder.AndAlso(currentGroupPredicate, expression);
                    }
                    else
                    {
                        // The previous criterion's logical connector is OR (||):
                        //      1. Finalize the left side of the OR. The left side is the accumulated result of the previous AND group; represents A
                        combinedPredicate = combinedPredicate == null ? currentGroupPredicate
                             : PredicateBuilder.OrElse(combinedPredicate, currentGroupPredicate);

                        currentGroupPredicate = expression;
                    }
                }
            }

            // Ensures that the last AND-group accumulated in currentGroupPredicate (the final B)
            // is properly attached to the running combinedPredicate expression as the final
            // right-hand side of an OR clause, or as the only expression if no ORs exist.
            // Combine the final group into the combinedPredicate
            if (currentGroupPredicate != null)
            {
                combinedPredicate = combinedPredicate == null ? currentGroupPredicate
                    : PredicateBuilder.OrElse(combinedPredicate, currentGroupPredicate);
            }

            //Ensures that AND (&&) is always logically applied to a->b
            Expression<Func<TModel, bool>>? finalPredicate = BuildOptionalyAndedPredicate(combinedPredicate);

            GeneratedLinqPredicate = finalPredicate;
            LinqPredicateGenerated?.Invoke(this, EventArgs.Empty);

            // When every row was skipped and nothing is injected, finalPredicate is null and the
            // query falls back to True, which loads every record.
            await LoadSearchResults(finalPredicate ?? PredicateBuilder.True<TModel>());
        }

        private Expression<Func<TModel, bool>>? BuildOptionalyAndedPredicate(Expression<Func<TModel, bool>>? predicate)
        {
            // Ensure that ALWAYS: injected AND (predicate)
            if (InjectedAndPredicate != null)
            {
                predicate = predicate == null ? InjectedAndPredicate
                    : PredicateBuilder.AndAlso(predicate, InjectedAndPredicate);
            }

            return predicate;
        }

        /// <summary>
        /// Builds a LINQ Expression from a single SearchCriterion.
        /// </summary>
        /// <param name="criterion">The search criterion to convert.</param>
        /// <returns>An expression tree for the predicate, or null on builder failure.</returns>
        private Expression<Func<TModel, bool>>? BuildExpression(SearchCriterion<TModel> criterion)
        {
            if (criterion.SelectedProperty == null)
            {
                return null;
            }

            // Resolve value based on operator and availability
            object? valueToFilter = ResolveTypedFilterValue(criterion);

            // If value is null (due to invalid input) AND the operator strictly requires a value,
            // we should prevent the search from executing.
            if (valueToFilter == null
                && !string.IsNullOrEmpty(criterion.ValidationErrorMessage) // Value was invalid
                && criterion.SelectedOperator != SearchOperator.IsNull
                && criterion.SelectedOperator != SearchOperator.IsNotNull  // Operator needs a value
               )
            {
                return null; // Return null to stop the search operation
            }

            try
            {
                // Use the fully qualified property path for deep search
                Expression<Func<TModel, bool>>? finalExpression
                    = ExpressionBuilder.BuildPredicate<TModel>(criterion.SelectedProperty.FullPath,
                        criterion.SelectedOperator, valueToFilter);

                // Extra property paths get the same operator and value and are ORed with the main
                // path, so one row matches if any of the listed properties matches.
                if (criterion.OrAlsoPropertyPaths?.Any() == true)
                {
                    foreach (string? orAlsoPath in criterion.OrAlsoPropertyPaths)
                    {
                        if (string.IsNullOrEmpty(orAlsoPath))
                        {
                            continue;
                        }

                        Expression<Func<TModel, bool>>? compatibleOrPropertyExpression
                            = ExpressionBuilder.BuildPredicate<TModel>(orAlsoPath,
                                criterion.SelectedOperator, valueToFilter);

                        finalExpression
                            = PredicateBuilder.OrElse(finalExpression, compatibleOrPropertyExpression);
                    }
                }

                return finalExpression;
            }
            catch (Exception ex)
            {
                // Report expression building failure if not already set by value conversion
                if (criterion.ValidationErrorMessage != (criterion.SelectedProperty != null ? $"{criterion.SelectedProperty.UIDisplayName} is required." : null))
                {
                    criterion.ValidationErrorMessage = ex.Message;
                }
                Console.WriteLine($"Failed to build search expression for property '{criterion.SelectedProperty.FullPath}': {ex}");
                return null;
            }
        }

        private async Task LoadSearchResults(Expression<Func<TModel, bool>>? predicate)
        {
            using DbContext context = _dbContextFactory();
            IQueryable<TModel> query = context.Set<TModel>();

            if (predicate != null)
            {
                query = query.Where(predicate);
            }

            List<TModel> results = await query.ToListAsync();
            SearchResults.Clear();

            foreach (TModel result in results)
            {
                SearchResults.Add(result);
            }
        }

        /// <summary>
        /// Resolves the user-entered string value into a strongly-typed object,
        /// applying necessary special rules like string wrapping for string operators.
        /// </summary>
        /// <param name="criterion">The search criterion.</param>
        /// <returns>The strongly-typed value, or null if invalid input.</returns>
        private object? ResolveTypedFilterValue(SearchCriterion<TModel> criterion)
        {
            // Handle cases where the operator doesn't require a value (IsNull, IsNotNull)
            if (criterion.SelectedOperator == SearchOperator.IsNull ||
                criterion.SelectedOperator == SearchOperator.IsNotNull)
            {
                return null; // Value is intentionally null
            }

            string? uiDisplayNameValidationErrorMessage
                = criterion.SelectedProperty != null ? $"{criterion.SelectedProperty.UIDisplayName} is required." : null;

            // Skip conversion when the "required" error is already reported and no value was entered.
            if (criterion.ValidationErrorMessage == uiDisplayNameValidationErrorMessage &&
                string.IsNullOrWhiteSpace(criterion.SearchValue))
            {
                return null;
            }

            // Determine the *actual* type to target for conversion.
            // Prefer the element type for CONTAINS on string collections, otherwise use PropertyType.
            Type targetConversionType = criterion.SelectedProperty.PropertyType;
            // Only a top-level collection (no '.' in the path) with Contains converts to the
            // element type. Every other case converts to the property type itself.
            if (criterion.SelectedProperty.IsCollection &&
                criterion.SelectedOperator == SearchOperator.Contains &&
                !criterion.SelectedProperty.FullPath.Contains(".") &&
                criterion.SelectedProperty.CollectionElementType != null)
            {
                // Use the element type for the conversion (e.g., System.String)
                targetConversionType = criterion.SelectedProperty.CollectionElementType;
            }

            object? convertedValue;
            try
            {
                // Convert the raw input string to the target C# type (e.g., int, bool, DateTime)
                convertedValue = ConvertInput(criterion.SearchValue, targetConversionType);
            }
            catch (FormatException ex)
            {
                // The "required" message is kept in preference to a conversion error, so the user
                // sees the first problem reported.
                if (criterion.ValidationErrorMessage != uiDisplayNameValidationErrorMessage)
                {
                    criterion.ValidationErrorMessage = ex.Message;
                }

                return null;
            }

            // --- Apply Wrapping Rule for String Operators ---
            // If the target type is string AND the operator is string-specific (Contains, StartsWith, EndsWith),
            // the value is passed on as a string.
            // Underlying type handles nullable strings (nullable both on SearchCriterion & as collection element type)
            Type resolvedPropertyType = Nullable.GetUnderlyingType(targetConversionType) ?? targetConversionType;
            // String operators need a string value. A null conversion result becomes an empty
            // string here, so Contains on an empty entry is passed on as "".
            if (resolvedPropertyType == typeof(string) &&
                (criterion.SelectedOperator == SearchOperator.Contains ||
                 criterion.SelectedOperator == SearchOperator.StartsWith ||
                 criterion.SelectedOperator == SearchOperator.EndsWith))
            {
                // This is the mandatory safeguard: convert the value back to string for the ExpressionBuilder.
                // This prevents the ExpressionBuilder from assuming an exact match and failing.
                return convertedValue?.ToString() ?? string.Empty;
            }

            return convertedValue; // Return the successfully converted, strongly-typed value.
        }

        /// <summary>
        /// Converts the string input from the UI into a strongly-typed C# object.
        /// </summary>
        /// <param name="input">The raw string input from the UI.</param>
        /// <param name="targetType">The target C# Type for conversion (e.g., typeof(int), typeof(string)).</param>
        /// <returns>The strongly-typed object, or null for empty input on nullable or reference types.</returns>
        private object? ConvertInput(string input, Type? targetType)
        {
            if (targetType == null)
            {
                return input; // Default to string if type is unknown
            }

            // Get the actual underlying type, resolving nullable types
            Type actualType = Nullable.GetUnderlyingType(targetType) ?? targetType;

            // Handle explicit string requests, which bypasses all other conversions.
            if (actualType == typeof(string))
            {
                return input;
            }

            // Handle explicit NULL/EMPTY input first.
            if (string.IsNullOrWhiteSpace(input))
            {
                // If the target is a reference type or nullable (like int?), return null.
                if (!actualType.IsValueType || Nullable.GetUnderlyingType(targetType) != null)
                {
                    return null;
                }

                // If the target is non-nullable, throw an exception indicating required type is missing.
                throw new FormatException($"The property '{actualType.Name}' requires a value, but the search term was empty.");
            }

            try
            {
                // --- Specific Type Conversions ---

                // Handle Enum type conversion from text option to compatible enum type
                if (actualType.IsEnum)
                {
                    return Enum.Parse(actualType, input, ignoreCase: true);
                }

                if (actualType == typeof(Guid))
                {
                    return Guid.Parse(input);
                }

                // Handle explicit boolean input (e.g., user types "true" or "1")
                if (actualType == typeof(bool))
                {
                    if (bool.TryParse(input, out bool boolResult))
                    {
                        return boolResult;
                    }

                    // Fallback for "1" and "0", common in data filters
                    if (input.Trim() == "1")
                    {
                        return true;
                    }

                    if (input.Trim() == "0")
                    {
                        return false;
                    }
                }

                // Handle date/time parsing
                if (actualType == typeof(DateTime) && DateTime.TryParse(input, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateTimeResult))
                {
                    return dateTimeResult;
                }

                if (actualType == typeof(DateTimeOffset) && DateTimeOffset.TryParse(input, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset dateTimeOffsetResult))
                {
                    return dateTimeOffsetResult;
                }

                if (actualType == typeof(DateOnly) && DateOnly.TryParse(input, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly dateOnlyResult))
                {
                    return dateOnlyResult;
                }

                if (actualType == typeof(TimeOnly) && TimeOnly.TryParse(input, CultureInfo.InvariantCulture, DateTimeStyles.None, out TimeOnly timeOnlyResult))
                {
                    return timeOnlyResult;
                }

                if (actualType == typeof(TimeSpan) && TimeSpan.TryParse(input, CultureInfo.InvariantCulture, out TimeSpan timeSpanResult))
                {
                    return timeSpanResult;
                }

                // Fallback for simple types (int, long, double, char, etc.) using ChangeType
                return Convert.ChangeType(input, actualType, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                // If conversion fails, throw a descriptive error for the UI validation
                throw new FormatException($"Could not convert '{input}' to type {actualType.Name}. Error: {ex.Message}", ex);
            }
        }

        // --- IDisposable Implementation ---
        public void Dispose()
        {
            // Iterates over a copy so the Clear below can change SearchCriteria without
            // invalidating the loop.
            foreach (SearchCriterion<TModel> criterion in SearchCriteria.ToList())
            {
                criterion.Dispose();
            }

            SearchCriteria.Clear();
            // Drops every subscriber at once, which only the declaring class can do.
            LinqPredicateGenerated = null;
        }

        private async void ExecuteSearchAllCriteria()
        {
            try
            {
                await BuildGeneratedLinqPredicateAsync();
            }
            catch (Exception ex)
            {
                ShowSearchFailed(ex);
            }
        }

        /// <summary>
        /// A method of its own, so OnSelectedPropertyChanged does not mention MessageBox: the tests
        /// run that single-criterion search where WPF cannot be loaded.
        /// </summary>
        private static void ShowSearchFailed(Exception ex)
        {
            _ = MessageBox.Show(
                $"The search could not be completed.\n\nError: {ex.Message}",
                "Search Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }

        private void SearchCriteria_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Always Re-evaluate Add/Remove/Search commands
            (SearchAllCriteriaCommand as DelegateCommandBase)?.RaiseCanExecuteChanged();
            (RemoveCriterionCommand as DelegateCommandBase)?.RaiseCanExecuteChanged();

            // In fixed mode the add command is always disabled, so its state is not refreshed.
            if (AllowAddingRemovingCriteria)
            {
                (AddCriterionCommand as DelegateCommandBase)?.RaiseCanExecuteChanged();
            }

            // Define Subscription Handler ONCE to reduce duplication/cognitive complexity
            void AddSearchCriterionPropertyChangedHandler(SearchCriterion<TModel> criterion)
                => criterion.PropertyChanged += OnSearchCriterionPropertyChanged;
            void RemoveSearchCriterionPropertyChangedHandler(SearchCriterion<TModel> criterion)
                => criterion.PropertyChanged -= OnSearchCriterionPropertyChanged;

            // Subscribe to new items' property changes
            //      - Subscribe the ViewModel's response logic to the change
            //              (commands and editable text visibility/fixed value toggling)
            if (e.NewItems != null)
            {
                foreach (object? item in e.NewItems)
                {
                    AddSearchCriterionPropertyChangedHandler((SearchCriterion<TModel>)item);
                }
            }

            // Unsubscribe from removed items' property changes
            if (e.OldItems != null)
            {
                foreach (object? item in e.OldItems)
                {
                    RemoveSearchCriterionPropertyChangedHandler((SearchCriterion<TModel>)item);
                }
            }

            // Runs after every add or remove so only index 0 is marked first, whichever row was
            // removed.
            UpdateFirstCriterionFlag(); // Ensure logic operators are correctly set
        }

        private bool IsCollectionPropertyNodeWithDirectlySupportedType(PropertyNode p)
        {
            return p.IsDirectlySearchable
                || (p.IsCollection && p.CollectionElementType != null && IsSearchablePropertyWithAllowedType(p.CollectionElementType))
                ;
        }

        /// <summary>
        /// True only for a row with a property and an operator needing a value, where the user left
        /// an editable value blank. Such rows are treated as not entered and are left out, not
        /// reported.
        /// </summary>
        private bool IsSearchCriterionInvalidButSearchValueWasNotProvided(SearchCriterion<TModel> criterion)
        {
            if (criterion.SelectedProperty == null)
            {
                return false;
            }

            // A fixed value counts as provided, so a blank fixed row is reported as invalid
            // instead of being skipped.
            if (criterion.IsValueFixed)
            {
                return false;
            }

            if (!criterion.IsValueNeededForOperator(criterion.SelectedOperator))
            {
                return false;
            }

            return string.IsNullOrWhiteSpace(criterion.SearchValue);
        }
    }

}
