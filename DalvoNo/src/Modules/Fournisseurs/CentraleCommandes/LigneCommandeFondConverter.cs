using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes
{
    /// <summary>
    /// Fond contextuel d'une ligne de commande. Un seul avis à la fois —
    /// bloqué > rupture (info) > tarif estimé — pour une grille de 25 lignes
    /// lisible, pas une signalétique empilée.
    /// </summary>
    public sealed class LigneCommandeFondConverter : IValueConverter
    {
        public static LigneCommandeFondConverter Instance { get; } = new LigneCommandeFondConverter();

        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a line, null included, gets no background so the default row
            // style applies.
            var l = value as LigneCommandeSet;
            if (l == null) return null;
            // The order of these checks sets the precedence. A line the supplier cannot serve is
            // greyed even if it is also blocked or priced estimated.
            if (l.Disponibilite == DisponibiliteFournisseur.NON_DISPONIBLE)
                return Pinceau("Surface.Subtle") ?? Pinceau("Control.SubtleBg");   // grisée = non servable
            if (l.BloqueeChezSonGrossiste
                || (l.SignalerRupturesAilleurs && !string.IsNullOrEmpty(l.RupturesRecentes)))
                return Pinceau("Danger.Bg");                                        // rupture / bloqué → rouge léger
            // An estimated price is flagged only when a quantity is ordered. Zero-quantity lines
            // need no price confirmation.
            if (l.PrixEstime && l.QteCommandee > 0)
                return Pinceau("Ext.AmberBgPale");                                  // tarif estimé, à confirmer → ambre
            return null;
        }

        /// <summary>
        /// A missing resource or no running Application gives null, which explains the fallback key
        /// on the greyed case.
        /// </summary>
        private static Brush? Pinceau(string cle) => Application.Current?.TryFindResource(cle) as Brush;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
