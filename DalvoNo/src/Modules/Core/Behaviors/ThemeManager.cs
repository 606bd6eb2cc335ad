/*
 * Switches the WPF application between theme token dictionaries and optional accent dictionaries,
 * both loaded from pack URIs. Apply rebuilds a single host dictionary, which is merged into the
 * application resources once, then records the current theme and accent and raises ThemeChanged.
 * Brush and Color read resolved tokens from the application resources, with fallbacks.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DalvoNo.Modules.Core.Behaviors;

public static class ThemeManager
{
    public const string DefaultAccentId = "Vert";
    private const string ThemesFolder = "pack://application:,,,/Ressources/Themes/";

    /// <summary>
    /// This container stays in place for the life of the application. Clearing its merged list
    /// swaps the theme without touching the other application dictionaries.
    /// </summary>
    private static readonly ResourceDictionary _host = new ResourceDictionary();
    private static bool _installed;

    public static AppTheme Current { get; private set; } = AppTheme.Light;

    public static string CurrentAccentId { get; private set; } = DefaultAccentId;

    public static bool IsDark => Current != AppTheme.Light;

    public static event EventHandler ThemeChanged;

    public static void Apply(AppTheme theme, string accentId = null)
    {
        var application = Application.Current;
        if (application == null) return;

        accentId = string.IsNullOrWhiteSpace(accentId) ? DefaultAccentId : accentId.Trim();
        // The no-change shortcut applies only once the host is installed, so the first call always
        // loads.
        if (_installed && theme == Current && accentId == CurrentAccentId) return;

        var tokens = Load(ThemesFolder + "Tokens." + theme.ToString() + ".xaml");
        // A missing token file aborts without changing the current state.
        if (tokens == null) return;

        // The default accent has no file. If an accent file fails to load, Load returns null and
        // the default accent is recorded instead.
        var accent = accentId == DefaultAccentId
            ? null
            : Load(ThemesFolder + "Accents/" + accentId + "." + theme.ToString() + ".xaml");

        _host.MergedDictionaries.Clear();
        _host.MergedDictionaries.Add(tokens);
        if (accent != null)
        {
            _host.MergedDictionaries.Add(accent);
        }

        if (!_installed)
        {
            application.Resources.MergedDictionaries.Add(_host);
            _installed = true;
        }

        Current = theme;
        CurrentAccentId = accent != null ? accentId : DefaultAccentId;
        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    public static AppTheme Parse(string value)
    {
        // IsDefined also rejects numeric strings that TryParse accepts but that match no enum
        // member.
        if (!Enum.TryParse(value, true, out AppTheme theme) || !Enum.IsDefined(typeof(AppTheme), theme))
        {
            return AppTheme.Light;
        }
        return theme;
    }

    public static SolidColorBrush Brush(string token, SolidColorBrush fallback = null)
        => Application.Current?.TryFindResource(token) as SolidColorBrush ?? fallback ?? Brushes.Transparent;

    public static Color Color(string token, Color fallback = default)
        => (Application.Current?.TryFindResource(token) as SolidColorBrush)?.Color ?? fallback;

    private static ResourceDictionary Load(string packUri)
    {
        try
        {
            return new ResourceDictionary { Source = new Uri(packUri, UriKind.Absolute) };
        }
        catch (Exception)
        {
            return null;
        }
    }
}
