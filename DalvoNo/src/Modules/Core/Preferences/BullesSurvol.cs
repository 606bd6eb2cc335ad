/*
 * Keeps, for the whole application, the hover panels the user has switched off per screen; it
 * loads them once from the settings and saves after each real change. Keys have the form
 * screen.panel and are compared without regard to case. Only disabled panels are stored, so any
 * panel not listed counts as on. FiltreBulle reads this state from XAML bindings.
 */
using System.Windows.Data;
using System.Windows.Markup;
using Prism.Mvvm;
using DalvoNo.Setup;

namespace DalvoNo.Modules.Core.Preferences;

/// <summary>Panneau affiché au survol : détails du produit ou équivalents.</summary>
public enum PanneauBulle { Details, Equivalents }

/// <summary>État global des bulles désactivées par écran, persisté via SettingsService.</summary>
public sealed class BullesSurvol : BindableBase
{
    /// <summary>Déclenché après la persistance d'un changement.</summary>
    public event EventHandler Change;

    /// <summary>
    /// The first access builds the single shared instance, which loads the saved list.
    /// </summary>
    public static BullesSurvol Courant { get; } = new();
    private readonly HashSet<string> _desactivees = new(StringComparer.OrdinalIgnoreCase);

    private BullesSurvol() => Charger();

    private static string Cle(string ecran, PanneauBulle panneau) => $"{ecran}.{panneau}";

    public bool EstActif(string ecran, PanneauBulle panneau) =>
        !string.IsNullOrWhiteSpace(ecran) && !_desactivees.Contains(Cle(ecran, panneau));

    public void Definir(string ecran, PanneauBulle panneau, bool actif)
    {
        if (string.IsNullOrWhiteSpace(ecran)) { return; }
        var cle = Cle(ecran, panneau);
        // Remove and Add return false when the set already holds the wanted state, so an unchanged
        // value saves nothing and raises no event.
        if (!(actif ? _desactivees.Remove(cle) : _desactivees.Add(cle))) { return; }
        Enregistrer();
        Change?.Invoke(this, EventArgs.Empty);
    }

    private void Charger()
    {
        try
        {
            var chaine = SettingsService.Load()?.BullesDesactivees;
            if (string.IsNullOrWhiteSpace(chaine)) { return; }
            // A saved value of " a.Details ;;b.Equivalents" yields the two keys a.Details and
            // b.Equivalents.
            foreach (var cle in chaine.Split(';', StringSplitOptions.RemoveEmptyEntries)) { _desactivees.Add(cle.Trim()); }
        }
        catch { }
    }

    private void Enregistrer()
    {
        try
        {
            var s = SettingsService.Load();
            // The keys are sorted so the same set always produces the same stored string.
            s.BullesDesactivees = string.Join(";", _desactivees.OrderBy(x => x));
            SettingsService.Save(s);
        }
        catch { }
    }
}

/// <summary>Convertisseur : vrai si le panneau indiqué est actif pour l'écran ; sans panneau indiqué, vrai dès que l'un des deux l'est.</summary>
public sealed class FiltreBulle : MarkupExtension, IValueConverter
{
    public string Ecran { get; set; }
    public PanneauBulle? Panneau { get; set; }

    /// <summary>
    /// The bound value is ignored; without Panneau, the result is true when either panel is on.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        Panneau is { } panneau
            ? BullesSurvol.Courant.EstActif(Ecran, panneau)
            : BullesSurvol.Courant.EstActif(Ecran, PanneauBulle.Details) || BullesSurvol.Courant.EstActif(Ecran, PanneauBulle.Equivalents);

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();

    public override object ProvideValue(IServiceProvider serviceProvider) => this;
}
