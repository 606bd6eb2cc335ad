/*
 * Turns a journal row into its highlight brush: an entry flagged HasAnyReclamation, or a line
 * whose Reclamation text is not empty, gets the theme's Row.Warning brush. Any other row gets no
 * brush. The brush is kept in one static field, loaded once and reloaded on each theme change.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Behaviors;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs;

/// <summary>
/// Surlignage des lignes du journal fournisseur porteuses d’une réclamation :
/// entrée signalée ou ligne d’entrée commentée. Teinte rechargée à chaque
/// changement de thème.
/// </summary>
public sealed class EntreeFournisseurJournalRowColorConverter : IValueConverter
{
    /// <summary>
    /// Shared by every converter instance; each theme change replaces it with a brush read from the
    /// new theme.
    /// </summary>
    private static Brush _reclamation = ChargerTeinte();

    static EntreeFournisseurJournalRowColorConverter()
    {
        // The static constructor subscribes exactly once; the handler only swaps the field, so
        // rows pick up the new tint the next time they are converted.
        ThemeManager.ThemeChanged += (_, _) => _reclamation = ChargerTeinte();
    }

    private static Brush ChargerTeinte()
    {
        var brush = ThemeManager.Brush("Row.Warning", null);
        if (!brush.IsFrozen)
        {
            // An unfrozen theme brush is cloned before freezing, so the theme's own instance stays
            // modifiable while the frozen copy can be shared by every row.
            brush = brush.Clone();
            brush.Freeze();
        }

        return brush;
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        EntreeFournisseurSet { HasAnyReclamation: true } => _reclamation,
        LigneEntreeSet ligne when !string.IsNullOrEmpty(ligne.Reclamation) => _reclamation,
        _ => null!
    };

    /// <summary>
    /// One-way converter: a brush can never be turned back into a row.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
