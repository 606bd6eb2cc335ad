using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace DalvoNo.Core.UI.Dates
{
    // Classe de base des convertisseurs de date d'affichage, utilisables
    // directement en XAML comme extension de balisage.
    public abstract class DateConverterBase : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// Returning itself lets XAML use the converter inline without declaring a resource.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider) => this;

        public string Motif { get; set; } = DatesLisibles.MotifDate;

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Le parametre du binding prevaut sur le motif propre au convertisseur.
            var motif = parameter as string ?? Motif;
            return value switch
            {
                DateTime d => Formater(d, motif, culture),
                DateTimeOffset d => Formater(d.LocalDateTime, motif, culture),
                DateOnly d => Formater(d.ToDateTime(TimeOnly.MinValue), motif, culture),
                null => DatesLisibles.Absente,
                _ => value.ToString()
            };
        }

        protected abstract string Formater(DateTime valeur, string? motif, CultureInfo culture);

        /// <summary>
        /// One-way only: edits are never written back to the source.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    // Affichage relatif : "aujourd'hui" / "demain" / "dans 2 jours" / "il y a 3 jours", au-dela la date exacte.
    public class DateRelativeExtension : DateConverterBase
    {
        protected override string Formater(DateTime valeur, string? motif, CultureInfo culture)
            => DatesLisibles.Relative(valeur, motif, culture);
    }

    // Affichage echeance : "reste 8 jours" / "en retard de 12 jours".
    public class EcheanceExtension : DateConverterBase
    {
        protected override string Formater(DateTime valeur, string? motif, CultureInfo culture)
            => DatesLisibles.Echeance(valeur, motif, culture);
    }

    // Variante relative precedee d'un article ("le" / "du").
    public class DateRelativeAvecArticleExtension : DateConverterBase
    {
        protected override string Formater(DateTime valeur, string? motif, CultureInfo culture)
            => DatesLisibles.RelativeAvecArticle(valeur, Article, motif, culture);

        public string Article { get; set; } = "le";
    }
}
