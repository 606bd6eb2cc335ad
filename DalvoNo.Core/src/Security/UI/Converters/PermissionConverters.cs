using System.Windows.Data;
using DalvoNo.Core.Security.Guards;
using DalvoNo.Core.Security.Services;

namespace DalvoNo.Core.Security.UI.Converters;

/// <summary>
/// Security converter: resource name (ConverterParameter) → Visibility.
/// Use: Binding.Converter="{x:Static converters:PermissionToVisibilityConverter.Instance}"
/// </summary>
[ValueConversion(typeof(bool), typeof(System.Windows.Visibility))]
public sealed class PermissionToVisibilityConverter : IValueConverter
{
    /// <summary>Converter instance (singleton — no parameters needed).</summary>
    public static readonly PermissionToVisibilityConverter Instance = new();

    /// <summary>
    /// Static, so every instance shares the service set by SecurityConverterInitializer.
    /// </summary>
    private static ISecurityService? _security;

    /// <summary>
    /// When true, inaccessible elements get <see cref="System.Windows.Visibility.Hidden"/>
    /// instead of <see cref="System.Windows.Visibility.Collapsed"/>.
    /// </summary>
    public bool UseHidden { get; set; }

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Before initialization, or without a string ConverterParameter, elements stay visible;
        // the bound value is ignored.
        if (_security is null || parameter is not string resource)
            return System.Windows.Visibility.Visible;

        // The parameter is a resource name; access to it is its Read action, as the secured regions
        // check it.
        bool allowed = _security.CanExecute(resource, "Read");
        return allowed
            ? System.Windows.Visibility.Visible
            : (UseHidden ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Collapsed);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;

    internal static void SetService(ISecurityService svc) => _security = svc;
}

/// <summary>
/// Converter for IsEnabled binding (boolean).
/// </summary>
[ValueConversion(typeof(string), typeof(bool))]
public sealed class PermissionToBoolConverter : IValueConverter
{
    /// <summary>Shared instance of the converter.</summary>
    public static readonly PermissionToBoolConverter Instance = new();

    /// <summary>
    /// Static and shared across all instances via SecurityConverterInitializer.
    /// </summary>
    private static ISecurityService? _security;

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Unlike the visibility converter, a missing service or parameter denies by returning
        // false.
        if (_security is null || parameter is not string resource)
            return false;

        return _security.CanExecute(resource, "Read");
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;

    internal static void SetService(ISecurityService svc) => _security = svc;
}

/// <summary>
/// Multi-value converter: (resource, action) → Visibility.
/// Used with MultiBinding.
/// Usage: <c>ResourceActionConverter.Instance</c>
/// </summary>
public sealed class ResourceActionConverter : IMultiValueConverter
{
    /// <summary>Instance of the converter.</summary>
    public static readonly ResourceActionConverter Instance = new();

    /// <summary>
    /// Static and shared across all instances via SecurityConverterInitializer.
    /// </summary>
    private static ISecurityService? _security;

    /// <summary>
    /// Policy for inaccessible elements: Hide → <see cref="System.Windows.Visibility.Hidden"/>,
    /// Disable → stays visible, otherwise <see cref="System.Windows.Visibility.Collapsed"/>.
    /// </summary>
    public SecurityPolicy FalsePolicy { get; set; } = SecurityPolicy.Collapse;

    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (_security is null)
            return System.Windows.Visibility.Visible;

        // Fewer than two bound values, or a null in either slot, leaves the element visible.
        if (values.Length < 2)
            return System.Windows.Visibility.Visible;

        string? resource = values[0]?.ToString();
        string? action   = values[1]?.ToString();

        if (resource is null || action is null)
            return System.Windows.Visibility.Visible;

        bool allowed = _security.CanExecute(resource, action);
        return allowed ? System.Windows.Visibility.Visible
            : FalsePolicy switch
            {
                SecurityPolicy.Disable => System.Windows.Visibility.Visible,
                SecurityPolicy.Hide    => System.Windows.Visibility.Hidden,
                _                      => System.Windows.Visibility.Collapsed
            };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => [];

    internal static void SetService(ISecurityService svc) => _security = svc;
}

/// <summary>
/// Initial service setup for converters.
/// Call once at startup.
/// </summary>
public static class SecurityConverterInitializer
{
    /// <summary>
    /// Must run before bindings using these converters are evaluated, or they fall back to their
    /// default results.
    /// </summary>
    public static void Initialize(ISecurityService service)
    {
        PermissionToVisibilityConverter.SetService(service);
        PermissionToBoolConverter.SetService(service);
        ResourceActionConverter.SetService(service);
    }
}
