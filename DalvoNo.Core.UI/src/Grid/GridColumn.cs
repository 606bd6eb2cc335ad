/*
 * Reads and writes one property of a row object through compiled delegates built from MappingName,
 * and turns edited text back into the property's type. Reads go through a getter that follows a
 * dotted path and is cached per record type. Writes use a setter cached separately and target only
 * a property named exactly by MappingName. Display, filter, sort, edit and numeric values are all
 * derived from the getter's result. Failures during reading or writing are swallowed: reads yield
 * null, and writes leave the record unchanged.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Expression = System.Linq.Expressions.Expression;
using System.Windows;

namespace DalvoNo.Core.UI.Grid;

/// <summary>
/// Une colonne de la grille : entête, largeur, alignement, fonction de valeur et, le cas échéant, modèle
/// de cellule. La largeur est portée en DIP ; sans largeur fixée, la colonne se partage l'espace restant.
/// </summary>
public abstract class GridColumn : DependencyObject
{
    internal double ActualWidth;

    internal double Offset;

    public string HeaderText { get; set; }

    public string MappingName { get; set; }

    public double Width { get; set; } = double.NaN;

    public double MinimumWidth { get; set; } = 24;

    public double MaximumWidth { get; set; } = double.PositiveInfinity;

    private bool? _allowSorting;

    public bool AllowSorting
    {
        // Until a value is assigned, sorting follows MappingName: a mapped column sorts and an
        // unmapped one does not.
        get => _allowSorting ?? !string.IsNullOrEmpty(MappingName);
        set => _allowSorting = value;
    }

    public bool AllowFiltering { get; set; } = true;

    public TextAlignment TextAlignment { get; set; }

    public bool IsEditable { get; set; }

    public bool ShowEditCue { get; set; }

    public GridSummaryType SummaryType { get; set; }

    public string SummaryFormat { get; set; }

    /// <summary>
    /// Only the default NaN width shares the remaining space; any number, including 0, makes the
    /// column fixed.
    /// </summary>
    internal GridSizeMode SizeMode => double.IsNaN(Width) ? GridSizeMode.Star : GridSizeMode.Fixed;

    /// <summary>Lit la valeur de cette colonne pour une ligne.</summary>
    protected object GetCellValue(object record)
    {
        if (record == null || string.IsNullOrEmpty(MappingName))
        {
            return null;
        }

        var type = record.GetType();
        // The getter is rebuilt whenever the record type changes, so rows of alternating types
        // recompile it on every switch.
        if (_getter == null || _cachedType != type)
        {
            _getter = BuildGetter(type, MappingName);
            _cachedType = type;
        }

        try
        {
            // An exception thrown by a property getter along the path is turned into a null value
            // instead of reaching the display.
            return _getter(record);
        }
        catch
        {
            return null;
        }
    }

    private Type _cachedType;

    private Func<object, object> _getter;

    /// <summary>Texte affiché tel quel par défaut.</summary>
    public virtual string GetDisplayText(object record, CultureInfo culture) =>
        GetCellValue(record)?.ToString() ?? string.Empty;

    /// <summary>Texte sur lequel porte la recherche : l'affiché par défaut.</summary>
    internal virtual string GetFilterText(object record, CultureInfo culture) => GetDisplayText(record, culture);

    private Action<object, object> _setter;

    private Type _setterType;

    private Type _valueType;

    internal object GetSortValue(object record) => GetCellValue(record);

    /// <summary>
    /// This only checks that editing is allowed; SetEditedText still does nothing when no writable
    /// property is found.
    /// </summary>
    internal bool CanEdit => IsEditable && !string.IsNullOrEmpty(MappingName);

    private void EnsureSetter(Type type)
    {
        if (_setter != null && _setterType == type)
        {
            return;
        }

        // State is reset before the lookup, so a missing or read-only property leaves _setter null
        // and the lookup is repeated on each later call.
        _setterType = type;
        _setter = null;
        _valueType = null;

        // A dotted MappingName finds no property here, so path columns can be read but not
        // written.
        var property = type.GetProperty(MappingName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (property == null || !property.CanWrite)
        {
            return;
        }

        var instance = Expression.Parameter(typeof(object), "o");
        var value = Expression.Parameter(typeof(object), "v");
        // The cast unboxes the value to the exact property type; an int property given a long, or
        // null for a non-nullable value, throws at call time, and the caller catches it.
        var assignment = Expression.Assign(Expression.Property(Expression.Convert(instance, type), property), Expression.Convert(value, property.PropertyType));

        _setter = Expression.Lambda<Action<object, object>>(assignment, instance, value).Compile();
        _valueType = property.PropertyType;
    }

    /// <summary>
    /// Écrit telle quelle une valeur déjà au type de la propriété (booléenne, montant), sans la
    /// repasser par le texte.
    /// </summary>
    internal void SetRawValue(object record, object value)
    {
        if (record == null)
        {
            return;
        }

        EnsureSetter(record.GetType());
        if (_setter == null)
        {
            return;
        }

        try
        {
            _setter(record, value);
        }
        catch
        {
            // modification non prise en compte
        }
    }

    internal void SetEditedText(object record, string text, CultureInfo culture)
    {
        if (record == null)
        {
            return;
        }

        EnsureSetter(record.GetType());
        if (_setter == null)
        {
            return;
        }

        // Unparsable text falls back to null when the property accepts it; otherwise the edit is
        // refused and the existing value kept.
        try
        {
            // ConvertText throws only when the target cannot hold null, and the catch then keeps
            // the old value.
            var value = ConvertText(text, _valueType, culture);
            _setter(record, value);
        }
        catch
        {
            // affectation refusée : la valeur reste inchangée
        }
    }

    internal virtual string GetEditText(object record, CultureInfo culture) => GetCellValue(record)?.ToString() ?? string.Empty;

    protected virtual object ConvertText(string text, Type targetType, CultureInfo culture)
    {
        if (targetType == null)
        {
            return null;
        }

        // For int? the underlying type is int and canBeNull is true; for int canBeNull is false;
        // for string it is true.
        var nullable = Nullable.GetUnderlyingType(targetType) ?? targetType;
        var isNullableValueType = targetType.IsValueType && Nullable.GetUnderlyingType(targetType) != null;
        var canBeNull = !targetType.IsValueType || isNullableValueType;

        if (string.IsNullOrWhiteSpace(text))
        {
            // Blank text clears nullable targets and gives the type default otherwise, for example
            // 0 for an int property.
            return canBeNull ? null : Activator.CreateInstance(nullable);
        }

        if (nullable == typeof(string))
        {
            return text;
        }

        try
        {
            // The underlying type is used because ChangeType cannot target Nullable<T>; in fr-FR,
            // "1,5" becomes 1.5 for a double.
            return Convert.ChangeType(text, nullable, culture);
        }
        catch
        {
            if (!canBeNull)
            {
                throw;
            }

            return null;
        }
    }

    internal double? GetNumeric(object record)
    {
        var value = GetCellValue(record);
        if (value == null)
        {
            return null;
        }

        try
        {
            // Boxed numbers such as 12.50m give 12.5, while non-convertible values such as a
            // DateTime throw and yield null.
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Construit une fonction de lecture compilée, parcourant <see cref="MappingName"/> par points
    /// et sans exception : un chemin inconnu ou un maillon nul donne une valeur vide plutôt qu'une erreur
    /// au milieu de l'affichage d'un écran.
    /// </summary>
    private static Func<object, object> BuildGetter(Type type, string path)
    {
        var instance = Expression.Parameter(typeof(object), "o");
        var segments = path.Split('.');
        var instructions = new List<ParameterExpression>();
        var body = new List<Expression>();
        var ret = Expression.Label(typeof(object), "ret");
        var nullValue = Expression.Constant(null, typeof(object));

        // The cast uses the concrete record type, because the cached delegate is valid only for
        // that type.
        Expression current = Expression.Convert(instance, type);
        var currentType = type;

        for (var i = 0; i < segments.Length; i++)
        {
            var property = currentType.GetProperty(segments[i], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
            {
                // One unknown segment makes the whole path yield null rather than a partial value.
                return _ => null;
            }

            // Reference and Nullable<T> links are kept in a local so they can be null-checked;
            // plain value types cannot be null and are chained directly, and the last segment is
            // returned unchecked.
            var isReferenceType = !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null;
            if (i < segments.Length - 1 && isReferenceType)
            {
                var holder = Expression.Variable(property.PropertyType);
                instructions.Add(holder);
                body.Add(Expression.Assign(holder, Expression.Property(current, property)));
                // Boxing an empty Nullable<T> gives null, so an empty nullable link also ends the
                // walk early.
                body.Add(Expression.IfThen(
                    Expression.ReferenceEqual(Expression.Convert(holder, typeof(object)), nullValue),
                    Expression.Return(ret, nullValue)));
                current = holder;
            }
            else
            {
                current = Expression.Property(current, property);
            }

            currentType = property.PropertyType;
        }

        // For "Client.Nom", Client is stored and tested first; when it is null the jump returns
        // null, otherwise Nom is read and boxed.
        body.Add(Expression.Return(ret, Expression.Convert(current, typeof(object))));
        // The return label gives the block its result type; its default is only used if the block
        // ends without a jump.
        body.Add(Expression.Label(ret, nullValue));

        var block = Expression.Block(typeof(object), instructions, body);
        return Expression.Lambda<Func<object, object>>(block, instance).Compile();
    }
}
