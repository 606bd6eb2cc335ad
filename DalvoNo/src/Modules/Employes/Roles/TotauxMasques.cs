using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Prism.Ioc;
using DalvoNo.Core.Security.Services;
using DalvoNo.Core.UI.Grid;

namespace DalvoNo.Modules.Employes.Roles
{
    /// <summary>
    /// Masque/retire les totaux financiers d'une grille ou d'une fiche.
    /// Les noms de totaux financiers exposés par les ViewModels commencent par
    /// « Total » (TotalQte, TotalLignes, TotalCount exclus : non financiers), et
    /// les montants Chifa sont nommés « Mont* » dans les journaux de vente Chifa.
    /// </summary>
    public static class TotauxMasques
    {
        public const string Entrees = "TotauxEntrees";
        public const string Sorties = "TotauxSorties";

        private static readonly HashSet<string> TotauxEnQuantite = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        { "TotalQte", "TotalLignes", "TotalCount" };

        private static readonly HashSet<string> MontantsChifa = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        { "Mont", "MontAs", "MontFact", "MontOff", "MontPharm" };

        public static bool EstColonneDeTotal(string mappingName)
        {
            // Quantity totals are excluded first because they also start with "Total".
            if (string.IsNullOrWhiteSpace(mappingName) || TotauxEnQuantite.Contains(mappingName)) return false;
            // Ordinal comparison: a lowercase "total" prefix is not treated as financial.
            return mappingName.StartsWith("Total", System.StringComparison.Ordinal)
                || mappingName.StartsWith("Montant", System.StringComparison.Ordinal)
                || MontantsChifa.Contains(mappingName);
        }

        /// <summary>
        /// Un bordereau d'entrée réconcilie deux sommes : facturé contre reçu.
        /// Sans les deux totaux, le libellé ne peut plus énoncer que l'un des deux.
        /// </summary>
        public static string LibelleEcart(string libelle, bool voitLesTotaux)
        {
            if (voitLesTotaux || string.IsNullOrEmpty(libelle)) return libelle;
            // "—" and labels starting with "✓" pass through unchanged; any other gap label is
            // reduced to "⚠ Écart" so no amount leaks.
            return libelle == "—" || libelle.StartsWith("✓", System.StringComparison.Ordinal) ? libelle : "⚠ Écart";
        }

        /// <summary>Vrai ssi l'utilisateur détient la ressource sur les Totaux en question.</summary>
        public static bool Visibles(string ressource)
        {
            // Any resolution or check failure hides the totals.
            try { return ContainerLocator.Container.Resolve<ISecurityService>().CanExecute(ressource, "Read"); }
            catch { return false; }
        }

        public static readonly DependencyProperty RessourceProperty =
            DependencyProperty.RegisterAttached("Ressource", typeof(string), typeof(TotauxMasques),
                new PropertyMetadata(null, OnRessourceChanged));

        public static string GetRessource(DependencyObject d) => (string)d.GetValue(RessourceProperty);
        public static void SetRessource(DependencyObject d, string value) => d.SetValue(RessourceProperty, value);

        /// <summary>
        /// Retire les colonnes de totaux au chargement de la grille quand l'utilisateur
        /// n'a pas le droit de les voir.
        /// </summary>
        private static void OnRessourceChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement fe) return;
            // Detaching first keeps a single handler when the resource is set more than once.
            fe.Loaded -= Grille_Loaded;
            fe.Loaded += Grille_Loaded;
        }

        private static void Grille_Loaded(object sender, RoutedEventArgs e)
        {
            // Visibility is checked at each load, so a reloaded grid reflects the current rights.
            if (sender is not DependencyObject d || Visibles(GetRessource(d))) return;
            if (d is SpDataGrid spGrille) { RetirerColonnes(spGrille); return; }
            if (d is DataGrid grille) RetirerColonnes(grille);
        }

        internal static void RetirerColonnes(SpDataGrid grille)
        {
            // Materialised with ToList because the collection is modified inside the loop.
            foreach (var col in grille.Columns.Where(c => EstColonneDeTotal(c.MappingName)).ToList())
                grille.Columns.Remove(col);
        }

        internal static void RetirerColonnes(DataGrid grille)
        {
            foreach (var col in grille.Columns
                .Where(c => c is DataGridBoundColumn b && b.Binding is Binding { Path: { } p } && EstColonneDeTotal(p.Path))
                .ToList())
                grille.Columns.Remove(col);
        }
    }
}
