/*
 * Maps a journal row's Category string to one of three brushes named in the current theme.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using DalvoNo.Modules.Core.Behaviors;

namespace DalvoNo.Modules.Stock.JournalAchats
{
    /// <summary>
    /// Colore une ligne du journal selon sa catégorie : entrée, avoir ou
    /// remise financière.
    /// </summary>
    public sealed class JournalAchatsRowColorConverter : IValueConverter
    {
        /// <summary>
        /// Expression-bodied, so each access asks ThemeManager for the brush again instead of
        /// keeping one.
        /// </summary>
        private static Brush EntreeBrush => ThemeManager.Brush("Row.Info");
        private static Brush AvoirBrush => ThemeManager.Brush("Row.Warning");
        private static Brush RemiseBrush => ThemeManager.Brush("Row.Success");

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is JournalAchatRow row)
            {
                switch (row.Category)
                {
                    case "Entree": return EntreeBrush;
                    case "Avoir": return AvoirBrush;
                    case "RemiseFinanciere": return RemiseBrush;
                }
            }
            // Values that are not a JournalAchatRow, and rows with any other Category, get null,
            // so no brush is applied.
            return null;
        }

        /// <summary>
        /// One-way only: converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
