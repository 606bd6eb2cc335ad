/*
 * Turns a document row into a bool that says whether it carries a claim, for one-way WPF bindings.
 * Receipt lines and stock sheet lines count when their Reclamation text is non-empty, supplier
 * receipts and purchase journal rows use their HasAnyReclamation flag, and any other value gives
 * false.
 */
using System.Globalization;
using System.Windows.Data;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.Fiche;
using DalvoNo.Modules.Stock.JournalAchats;

namespace DalvoNo.Modules.Fournisseurs.Reclamations;

/// <summary>
/// True pour toute ligne-document portant une réclamation (annulation, remplacement ou écart),
/// False sinon.
/// </summary>
public sealed class LigneAvecReclamationConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // For example, a LigneEntreeSet whose Reclamation is "" gives false, while null or an
        // unknown type falls to the discard arm.
        return value switch
        {
            LigneEntreeSet l => !string.IsNullOrEmpty(l.Reclamation),
            EntreeFournisseurSet e => e.HasAnyReclamation,
            JournalAchatRow j => j.HasAnyReclamation,
            LigneFiche f => !string.IsNullOrEmpty(f.Reclamation),
            _ => false
        };
    }

    /// <summary>
    /// Converting back is not supported; the converter only works one way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
