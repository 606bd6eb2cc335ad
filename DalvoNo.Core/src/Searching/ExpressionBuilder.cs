/*
 * Turns a dotted property path, a search operator and a value into a predicate lambda over an
 * entity type. BuildPredicate creates the lambda parameter and hands it to the path-walking
 * BuildPropertyExpression. That method steps through each segment, applying optional derived-type
 * casts. At a collection it either ends with Enumerable.Contains or recurses inside an
 * Enumerable.Any lambda for the rest of the path. Otherwise the comparison overload picks the
 * expression for the operator, using BuildConstantExpression to coerce the value to the property's
 * type and TryGetSpecialTypeValues to widen midnight DateTime/DateTimeOffset values to a whole
 * day. The root type name is passed unchanged through recursion so every error names the full
 * search key.
 */
using System.Collections;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;

namespace DalvoNo.Core.Searching;

/// <summary>
/// Dynamically builds expressions
/// </summary>
internal static class ExpressionBuilder
{
    #region Search Expressions
    /// <summary>
    /// Builds a predicate <see cref="Expression"/>.
    /// </summary>
    /// <typeparam name="TEntity"> Entity type to create expression for </typeparam>
    /// <param name="propertyName">Property to filter on</param>
    /// <param name="searchOperator">Operator to use in comparison</param>
    /// <param name="value">The value of the property to compare</param>
    /// <returns>Expression that, when compiled, becomes a predicate function that can be passed to IQueryable/IEnumerable Where methods</returns>
    public static Expression<Func<TEntity, bool>> BuildPredicate<TEntity>(string propertyName, SearchOperator searchOperator, object value)
    {
        // The same parameter instance must be passed to Lambda below, because the member accesses
        // built in the body are bound to this exact object.
        var pe = Expression.Parameter(typeof(TEntity), "x");

        return Expression.Lambda<Func<TEntity, bool>>(BuildPropertyExpression(pe, propertyName, searchOperator, value, typeof(TEntity).Name), pe);
    }

    /// <summary>
    /// Builds an <see cref="Expression"/> for <paramref name="propertyPath"/> 
    /// </summary>
    /// <param name="entityParameterExpression">Parameter expression for the current "entity/model" being evaluated</param>
    /// <param name="propertyPath">Dot-seperated-full-path to property to filter on</param>
    /// <param name="searchOperator">Operator to use in comparison</param>
    /// <param name="value">The value of the property to compare</param>
    /// <param name="entityTypeName">Name of the "Entity" Type being recursively evaluated</param>
    /// <returns>A compilable <see cref="Expression"/></returns>
    private static Expression BuildPropertyExpression(Expression entityParameterExpression, string propertyPath, SearchOperator searchOperator, object value, string entityTypeName)
    {
        // "Item.Note.Code" gives three segments; an empty path gives one empty segment, which ends
        // in the exception below because it has neither a property name nor a cast.
        var entityPropertyNames = propertyPath.Split('.');
        // Despite its name this holds the member-access expression built so far, starting at the
        // parameter and growing by one property per segment.
        var propertyInfo = entityParameterExpression;
        var propertyType = entityParameterExpression.Type;
        
        for (var idx = 0; idx < entityPropertyNames.Length; idx++)
        {
            var entityPropertyName = entityPropertyNames[idx];
            var propertyName = entityPropertyName;
            Type? castType = null;
            
            // A segment may end with a derived type name wrapped in the scanner's start and end
            // separators; the substring arithmetic below drops exactly one character for each
            // separator.
            var idxTypeSeparator = entityPropertyName.IndexOf(ModelPropertyScanner.DerivedTypePathSeparatorStart, StringComparison.Ordinal);
            if (idxTypeSeparator >= 0 && entityPropertyName.EndsWith(ModelPropertyScanner.DerivedTypePathSeparatorEnd))
            {
                // An empty name here, when the separator starts the segment, means the current
                // expression is cast without reading a property first.
                propertyName = entityPropertyName[..idxTypeSeparator];
                // For a 12-character segment whose start separator is at index 4, this takes the 6
                // characters from index 5 through 10.
                var derivedTypeName = entityPropertyName.Substring(idxTypeSeparator + 1, entityPropertyName.Length - idxTypeSeparator - 2);
                
                // When the current type's assembly is missing from the domain's list it is
                // searched first; otherwise the domain's own order applies.
                var assemblies = AppDomain.CurrentDomain.GetAssemblies().ToList();
                if (propertyType.Assembly != null && !assemblies.Contains(propertyType.Assembly))
                {
                    assemblies.Insert(0, propertyType.Assembly);
                }
                
                foreach (var assembly in assemblies)
                {
                    // Lookups ignore case and return null instead of throwing. Each assembly is
                    // tried with the name as written and then qualified with the current type's
                    // namespace, and the first hit wins.
                    castType = assembly.GetType(derivedTypeName, false, true);
                    if (castType != null) break;
                    
                    if (propertyType.Namespace != null)
                    {
                        var fullTypeName = propertyType.Namespace + "." + derivedTypeName;
                        castType = assembly.GetType(fullTypeName, false, true);
                        if (castType != null) break;
                    }
                }
                
                if (castType == null)
                {
                    // The last fallback uses Type.GetType, which also accepts assembly-qualified
                    // names.
                    castType = Type.GetType(derivedTypeName, false, true);
                }
                
                if (castType == null)
                {
                    throw new ArgumentException($"The 'Type' ({derivedTypeName}) of Property ({entityPropertyName}) could not be found, error - Entity search expression for Search Key {entityTypeName}.{propertyPath}");
                }
            }
            
            if (!string.IsNullOrEmpty(propertyName))
            {
                // Matching is case-insensitive on public instance properties, so "status" resolves
                // to Status.
                var propInfo = propertyType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.Instance);
                if (propInfo == null)
                {
                    throw new ArgumentException($"Property ({propertyName}) not found on Type ({propertyType.FullName}) for ({entityPropertyName}), error - Entity search expression for Search Key {entityTypeName}.{propertyPath}");
                }
                
                // propertyType tracks the CLR type so the next segment is looked up on the right
                // type.
                propertyInfo = Expression.Property(propertyInfo, propInfo);
                propertyType = propInfo.PropertyType;
            }
            else if (castType == null)
            {
                // Reached for empty segments such as in "Item..Code".
                throw new ArgumentException($"Somehow the castType is null and the property name is null or empty, property name={entityPropertyName} error - Entity search expression for Search Key {entityTypeName}.{propertyPath}");
            }
            
            if (castType != null)
            {
                // TypeAs yields null when the runtime object is not castType, and it only accepts
                // reference or nullable target types. Later segments are looked up on castType.
                propertyInfo = Expression.TypeAs(propertyInfo, castType);
                propertyType = castType;
            }
            
            // Strings are excluded inside the helper so they stay scalar even though they
            // enumerate chars.
            var propertyEnumerableArgumentType = GetEnumerablePropertyArgumentType(propertyType);
            if (propertyEnumerableArgumentType != null)
            {
                // For "Orders.Total" at idx 0 this is "Total"; it is empty when the collection is
                // the last segment.
                var propertyInnerPath = string.Join(".", entityPropertyNames.Skip(idx + 1));
                
                // A path ending at the collection only supports Contains against simple or enum
                // elements; anything else throws.
                if (string.IsNullOrEmpty(propertyInnerPath))
                {
                    var childType = (Nullable.GetUnderlyingType(propertyEnumerableArgumentType) ?? propertyEnumerableArgumentType);
                    if (SimpleTypes.Contains(childType) || childType.IsEnum)
                    {
                        if (searchOperator == SearchOperator.Contains)
                        {
                            // Picks the two-argument Enumerable.Contains(source, value) rather
                            // than the overload that takes a comparer, closed over the element
                            // type.
                            var containsMethod = typeof(Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public).First(m => m.Name == nameof(Enumerable.Contains) && m.GetParameters().Length == 2 && m.GetParameters()[1].ParameterType.IsGenericParameter).MakeGenericMethod(new[] { propertyEnumerableArgumentType });
                            // For a List<int> property, a string "3" becomes the int 3 via
                            // Convert.ChangeType.
                            var constantExpression = BuildConstantExpression(value, propertyEnumerableArgumentType, propertyPath, entityTypeName);
                            return Expression.Call(null!, containsMethod, propertyInfo, constantExpression);
                        }
                        else
                        {
                            throw new ArgumentException($"Operator ({searchOperator}) against collection property ({entityPropertyName}) is not supported, only operator ({SearchOperator.Contains}) is supported when comparing against a simple collection of Primitive types, error - Entity search expression for Search Key {entityTypeName}.{propertyPath}");
                        }
                    }
                    else
                    {
                        throw new ArgumentException($"Collection property ({entityPropertyName}) with type ({propertyEnumerableArgumentType.Name}) not yet supported, error - Entity search expression for Search Key {entityTypeName}.{propertyPath}");
                    }
                }
                else
                {
                    // The predicate overload of Any is the only one with two parameters.
                    var anyMethod = typeof(Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public).First(m => m.Name == nameof(Enumerable.Any) && m.GetParameters().Length == 2).MakeGenericMethod(new[] { propertyEnumerableArgumentType });
                    // For an Order element the parameter is named "orderCollectionItem".
                    var lambdaParameter = Expression.Parameter(propertyEnumerableArgumentType, propertyEnumerableArgumentType.Name.ToLowerInvariant() + "CollectionItem");
                    // Recursion handles the rest of the path, including deeper collections, and
                    // yields for example x.Orders.Any(orderCollectionItem =>
                    // orderCollectionItem.Total > 5). Returning here skips the remaining loop
                    // iterations.
                    var lambda = Expression.Lambda(BuildPropertyExpression(lambdaParameter, propertyInnerPath, searchOperator, value, entityTypeName), lambdaParameter);
                    return Expression.Call(null!, anyMethod, propertyInfo, lambda);
                }
            }
        }

        // Reached only when no segment was a collection; the overload taking the finished property
        // expression adds the comparison.
        return BuildPropertyExpression(propertyInfo, searchOperator, value, propertyPath, entityTypeName);
    }

    /// <summary>
    /// Builds a <see cref="ConstantExpression"/>
    /// </summary>
    /// <param name="constantSourceValue">The value of the property to compare</param>
    /// <param name="constantValueType">Type of the left/property portion of the expression</param>
    /// <param name="propertyPath">Dot-seperated-full-path to property to filter on</param>
    /// <param name="entityTypeName">Name of the "Entity" Type being evaluated (used in detailed error messages)</param>
    /// <returns>A compilable <see cref="ConstantExpression"/></returns>
    private static ConstantExpression BuildConstantExpression(object? constantSourceValue, Type constantValueType, string propertyPath, string entityTypeName)
    {
        // Any failure while coercing or building the constant is rethrown below as an
        // ArgumentException carrying the search key.
        try
        {
            // Conversion targets the non-nullable type (int for int?), while the constant keeps
            // the property's own type so both sides of the comparison match.
            var underlyingValueType = Nullable.GetUnderlyingType(constantValueType) ?? constantValueType;
            if (constantSourceValue == null)
            {
                // A null for a non-nullable value type makes Expression.Constant throw, which the
                // outer catch wraps.
                return Expression.Constant(null, constantValueType); // No point in differentiating Nullable<Type>
            }
            
            var constantValue = constantSourceValue;
            var sourceSearchValueType = constantSourceValue.GetType();
            
            if (underlyingValueType.IsEnum)
            {
                if (constantSourceValue is string constantStringValue)
                {
                    // Parsing ignores case, so "active" maps to Active; numeric strings are also
                    // accepted by Enum.Parse.
                    constantValue = Enum.Parse(underlyingValueType, constantStringValue, true);
                    return Expression.Constant(constantValue, constantValueType);
                }
                
                // A value of a different type, such as the int 2, is mapped to the enum member
                // with that underlying value. A value already of the enum type falls through
                // unchanged.
                if (sourceSearchValueType != underlyingValueType)
                {
                    // Numeric values are mapped onto the enum's underlying value.
                    constantValue = Enum.ToObject(underlyingValueType, constantSourceValue);
                    return Expression.Constant(constantValue, constantValueType);
                }
            }
            
            // Convert the constantValue into the "real" type, if possible
            if (underlyingValueType != sourceSearchValueType && constantSourceValue is IConvertible)
            {
                // On a cast or format failure the original value is kept, and Expression.Constant
                // then throws if it is not assignable to the property type. An OverflowException,
                // such as 300 converted to byte, is not caught here and reaches the outer wrapper.
                try
                {
                    // These string targets are parsed explicitly with the invariant culture.
                    // Everything else goes through Convert.ChangeType, so "12.5" becomes 12.5m for
                    // a decimal property.
                    constantValue = (constantSourceValue as string) switch
                    {
                        { } stringValue when underlyingValueType == typeof(Guid) => Guid.Parse(stringValue),
                        { } stringValue when underlyingValueType == typeof(DateTimeOffset) => DateTimeOffset.Parse(stringValue, CultureInfo.InvariantCulture),
                        { } stringValue when underlyingValueType == typeof(TimeSpan) => TimeSpan.Parse(stringValue, CultureInfo.InvariantCulture),
                        { } stringValue when underlyingValueType == typeof(DateOnly) => DateOnly.Parse(stringValue, CultureInfo.InvariantCulture),
                        { } stringValue when underlyingValueType == typeof(TimeOnly) => TimeOnly.Parse(stringValue, CultureInfo.InvariantCulture),
                        _ => Convert.ChangeType(constantSourceValue, underlyingValueType, CultureInfo.InvariantCulture)
                    };
                }
                catch (InvalidCastException)
                {
                    // just let it go...
                }
                catch (FormatException)
                {
                    // just let this go...
                }
            }
            
            return Expression.Constant(constantValue, constantValueType);
        }
        catch (Exception ex)
        {
            // The original exception is kept as the inner exception.
            throw new ArgumentException($"Entity Search constant expression error, constantSourceValue={constantSourceValue}, its type={constantSourceValue?.GetType().Name}, its current value={constantValueType.Name}, property full path ({entityTypeName}.{propertyPath})", ex);
        }
    }

    /// <summary>
    /// Builds a "self-contained" comparison <see cref="Expression"/> for the property at end of <paramref name="propertyPath"/>
    /// </summary>
    /// <param name="propertyExpression">Expression for the property being evaluated</param>
    /// <param name="searchOperator">Operator to use in comparison</param>
    /// <param name="value">The value of the property to compare</param>
    /// <param name="propertyPath">Dot-seperated-full-path to property to filter on (used in detailed error messages)</param>
    /// <param name="entityTypeName">Name of the "Entity" Type being recursively evaluated  (used in detailed error messages)</param>
    /// <returns>A compilable <see cref="Expression"/></returns>
    private static Expression BuildPropertyExpression(Expression propertyExpression, SearchOperator searchOperator, object? value, string propertyPath, string entityTypeName)
    {
        var propertyType = propertyExpression.Type;
        var propertyUnderlyingType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

        // The string-only operators are rejected early for non-string properties; IsNull and
        // IsNotNull skip this check because they ignore the value.
        if (searchOperator is not SearchOperator.IsNull and not SearchOperator.IsNotNull && propertyUnderlyingType != typeof(string))
        {
            if(searchOperator is SearchOperator.Contains or SearchOperator.StartsWith or SearchOperator.EndsWith)
            {
                throw new ArgumentException($"Operator ({searchOperator}) against property ({entityTypeName}.{propertyPath}) is not supported on non-string properties of type ({propertyType.Name})");
            }
        }
        
        switch (searchOperator)
        {
            case SearchOperator.Equals:
                // A midnight DateTime or DateTimeOffset value matches the whole day, from midnight
                // up to one tick before the next midnight.
                if (TryGetSpecialTypeValues(propertyUnderlyingType, value, out var startValue, out var endValue))
                {
                    return Expression.AndAlso(
                        Expression.GreaterThanOrEqual(propertyExpression, BuildConstantExpression(startValue, propertyType, propertyPath, entityTypeName)),
                        Expression.LessThanOrEqual(propertyExpression, BuildConstantExpression(endValue, propertyType, propertyPath, entityTypeName))
                    );
                }

                // The constant is typed with the property's own type, so nullable properties
                // compare without extra conversions.
                return Expression.Equal(propertyExpression, BuildConstantExpression(value, propertyType, propertyPath, entityTypeName));
            case SearchOperator.NotEquals:
                // NotEquals on a midnight date value excludes that whole day by matching rows
                // before its start or after its last tick.
                if (TryGetSpecialTypeValues(propertyUnderlyingType, value, out var startValueLt, out var endValueGt))
                {
                    var notEqualExpression = Expression.OrElse(
                        Expression.LessThan(propertyExpression, BuildConstantExpression(startValueLt, propertyType, propertyPath, entityTypeName)),
                        Expression.GreaterThan(propertyExpression, BuildConstantExpression(endValueGt, propertyType, propertyPath, entityTypeName))
                    );

                    // Lifted comparisons against a null property evaluate to false, so without
                    // this branch null rows would drop out of a not-equal search.
                    if (Nullable.GetUnderlyingType(propertyType) != null)
                    {
                        return Expression.OrElse(
                            Expression.Equal(propertyExpression, Expression.Constant(null, propertyType)), // property == null
                            notEqualExpression
                        );
                    }
                    
                    return notEqualExpression;
                }

                return Expression.NotEqual(propertyExpression, BuildConstantExpression(value, propertyType, propertyPath, entityTypeName));
            case SearchOperator.Contains:
                if (propertyType != typeof(string))
                {
                    throw new ArgumentException($"Operator ({searchOperator}) against property ({entityTypeName}.{propertyPath}) is only supported on string properties, property type ({propertyType.Name})");
                }

                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value), $"String {nameof(SearchOperator.Contains)} on search key ({entityTypeName}.{propertyPath})");
                }
                
                // value.ToString() lets a number such as 42 be searched as "42". The null check
                // above prevents a NullReferenceException here.
                return Expression.Call(propertyExpression, _methodInfoStringContains!, Expression.Constant(value.ToString(), typeof(string)));
            case SearchOperator.StartsWith:
                
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value), $"String {nameof(SearchOperator.StartsWith)} on search key ({entityTypeName}.{propertyPath})");
                }
                
                return Expression.Call(propertyExpression, _methodInfoStringStartsWith!, Expression.Constant(value.ToString(), typeof(string)));
            case SearchOperator.EndsWith:
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value), $"String {nameof(SearchOperator.EndsWith)} on search key ({entityTypeName}.{propertyPath})");
                }
                
                return Expression.Call(propertyExpression, _methodInfoStringEndsWith!, Expression.Constant(value.ToString(), typeof(string)));
            case SearchOperator.GreaterThan:
                return Expression.GreaterThan(propertyExpression, BuildConstantExpression(value, propertyType, propertyPath, entityTypeName));
            case SearchOperator.GreaterThanOrEqual:
                return Expression.GreaterThanOrEqual(propertyExpression, BuildConstantExpression(value, propertyType, propertyPath, entityTypeName));
            case SearchOperator.LessThan:
                return Expression.LessThan(propertyExpression, BuildConstantExpression(value, propertyType, propertyPath, entityTypeName));
            case SearchOperator.LessThanOrEqual:
                // Only LessThanOrEqual is widened: a midnight value becomes the day's last tick,
                // so rows later that same day still match. GreaterThan, GreaterThanOrEqual and
                // LessThan use the value as given.
                return Expression.LessThanOrEqual(propertyExpression, BuildConstantExpression(
                    TryGetSpecialTypeValues(propertyUnderlyingType, value, out _, out var endValueLte) ? endValueLte : value, propertyType, propertyPath, entityTypeName));
            case SearchOperator.IsNull:
                // The value is ignored here. A non-nullable value-type property makes this
                // constant throw, and that error is not wrapped.
                return Expression.Equal(propertyExpression, Expression.Constant(null, propertyType)); // property == null
            case SearchOperator.IsNotNull:
                return Expression.NotEqual(propertyExpression, Expression.Constant(null, propertyType)); // property != null
            default:
                throw new ArgumentOutOfRangeException(nameof(searchOperator), searchOperator, $"Unknown operator on search key ({entityTypeName}.{propertyPath})");
        }
    }

    /// <summary>
    /// Gets the start/end range for types that, when searched with a date-only value, should match the whole day
    /// </summary>
    private static bool TryGetSpecialTypeValues(Type propertyUnderlyingType, object? value, out object? start, out object? end)
    {
        // Currently only DateTime & DateTimeOffset are supported this way
        start = value;
        // start is always the value as passed; only end is computed, and a true result is needed
        // before either is used.
        end = null;
            
        if (propertyUnderlyingType != typeof(DateTime) && propertyUnderlyingType != typeof(DateTimeOffset))
        {
            return false;
        }
        
        // Only real DateTime or DateTimeOffset instances are widened, so a date sent as a string
        // is compared exactly.
        if (value is DateTime dt)
        {
            if (dt.TimeOfDay == TimeSpan.Zero) // Check if the search DateTime is just date part only...
            {
                // A midnight value gives an end of 23:59:59.9999999 on the same day.
                end = dt.Date.AddDays(1).AddTicks(-1);
                return true;
            }
        }

        if (value is DateTimeOffset dto)
        {
            if (dto.TimeOfDay == TimeSpan.Zero) // Check if the search DateTimeOffset is just date(with offset) part only...
            {
                // The end of day is built in the value's own offset, not converted to UTC.
                end = new DateTimeOffset(dto.Date, dto.Offset).AddDays(1).AddTicks(-1);
                return true;
            }
        }

        // Values with a time part, and values of other types, use a plain comparison.
        return false;
    }

    /// <summary>
    /// When <paramref name="type"/> is an Enumerable or Array gets the generic <see cref="Type"/> of the children,
    /// otherwise returns, null...
    /// </summary>
    /// <remarks>This implementation is pretty basic, compared to others out there...</remarks>
    /// <param name="type">Type to inspect</param>
    /// <returns>Element type, or null when not a collection</returns>
    private static Type? GetEnumerablePropertyArgumentType(Type? type)
    {
        // string would otherwise be seen as IEnumerable<char> and treated as a collection.
        if (type == null || type == typeof(string))
        {
            return null;
        }

        if (type.IsArray)
        {
            return type.GetElementType();
        }

        // Only generic types are inspected, so a non-generic class deriving from List<Order>
        // returns null. A Dictionary yields KeyValuePair elements, which are not simple types, so
        // a path ending at one throws.
        if (typeof(IEnumerable).IsAssignableFrom(type) && type.IsGenericType)
        {
            // If several IEnumerable<> interfaces are implemented, the first one the runtime
            // returns wins.
            var enumerableOfT = type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));

            if(enumerableOfT != null)
            {
                return enumerableOfT.GetGenericArguments()[0];
            }

            // GetInterfaces on IEnumerable<T> itself does not include IEnumerable<T>, so that type
            // needs this direct check.
            if(type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            {
                return type.GetGenericArguments()[0];
            }
        }

        return null;
    }

    /// <summary>
    /// MethodInfo for the Contains method on string type
    /// </summary>
    private static readonly MethodInfo? _methodInfoStringContains = typeof(string).GetMethod(nameof(string.Contains), new[] { typeof(string) });
    /// <summary>
    /// MethodInfo for the StartsWith method on string type
    /// </summary>
    private static readonly MethodInfo? _methodInfoStringStartsWith = typeof(string).GetMethod(nameof(string.StartsWith), new[] { typeof(string) });
    /// <summary>
    /// MethodInfo for the EndsWith method on string type
    /// </summary>
    private static readonly MethodInfo? _methodInfoStringEndsWith = typeof(string).GetMethod(nameof(string.EndsWith), new[] { typeof(string) });
    /// <summary>
    /// Hash of types that are supported as search terms...
    /// </summary>
    public static readonly HashSet<Type> SimpleTypes = new()
    {
        typeof(string),
        typeof(DateTime),
        typeof(DateTimeOffset),
        typeof(TimeSpan),
        typeof(DateOnly),
        typeof(TimeOnly),
        typeof(Guid),
        typeof(decimal),
        typeof(double),
        typeof(float),
        typeof(bool),
        typeof(byte),
        typeof(sbyte),
        typeof(char),
        typeof(int),
        typeof(uint),
        typeof(long),
        typeof(ulong),
        typeof(short),
        typeof(ushort)
    };
    #endregion
}
