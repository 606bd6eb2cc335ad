/*
 * Chooses a background brush for an entry line from its reclamation text and its expiry flags.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Behaviors;

namespace DalvoNo.Modules.Stock.LigneEntrees.Converters
{
    /// <summary>
    /// Colore la ligne d'une entrée : réclamation, puis périmé, puis péremption
    /// proche ; sinon fond neutre.
    /// </summary>
    public sealed class ReclamationRowColorConverter : IValueConverter
    {
        private static Brush Reclamation => ThemeManager.Brush("Warning.Bg");
        private static Brush Perime => ThemeManager.Brush("Row.Perime");
        private static Brush Proche => ThemeManager.Brush("Row.ProchePeremption");

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is LigneEntreeSet line)
            {
                // The order sets priority: a line with reclamation text that is also expired still
                // gets the reclamation brush. Text made only of whitespace counts as no
                // reclamation.
                if (!string.IsNullOrWhiteSpace(line.Reclamation)) return Reclamation;
                if (line.IsPerime) return Perime;
                if (line.IsProchePeremption) return Proche;
            }
            // Values that are not a LigneEntreeSet, and lines with none of the three conditions,
            // get null, so no brush is applied.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
