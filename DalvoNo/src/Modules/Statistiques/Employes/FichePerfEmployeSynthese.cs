using System;
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Statistiques.Dashboard;
using DalvoNo.Modules.Statistiques.Query;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.Employes
{
    /// <summary>
    /// Synthèse rédigée pour une fiche de performance employé de la vue Analyse équipe.
    /// <para>
    /// Constructeur pur, sans état : toutes les données à analyser sont passées en
    /// paramètres, jamais relancées ici, ce qui assure la cohérence des recommandations
    /// avec la fiche affichée.
    /// </para>
    /// </summary>
    public static class FichePerfEmployeSynthese
    {
        /// <summary>Variation sur 3 derniers mois complets comparés aux 3 précédents à partir de laquelle on la qualifie.</summary>
        public const double VariationTendance = 15;

        /// <summary>Sous ce taux, la part parapharmacie est jugée faible.</summary>
        public const double PartParapharmacieFaible = 5;

        /// <summary>Effectif en deçà duquel un test de part n'est plus significatif.</summary>
        public const int VentesMinimum = 30;

        /// <summary>
        /// Construit la synthèse d'un employé à partir des chiffres déjà chargés par la vue.
        /// </summary>
        /// <param name="employe">Nom de l'employé analysé ; libellé « Admin / non attribué » pour les ventes sans vendeur.</param>
        /// <param name="nonAttribue">Vrai quand les ventes analysées ne sont rattachées à aucun employé.</param>
        /// <param name="kpis">KPI de la période.</param>
        /// <param name="caMensuel">Évolution mensuelle du CA.</param>
        /// <param name="categories">Répartition par catégorie produit, triée par CA décroissant.</param>
        /// <param name="margesVisibles">Faux quand l'utilisateur n'a pas le droit <c>Marges/Read</c>.</param>
        /// <param name="aujourdhui">Date de référence, injectée pour des tests déterministes.</param>
        public static SyntheseResultat Construire(
            string employe,
            bool nonAttribue,
            DashboardKpis kpis,
            IReadOnlyList<SeriePoint> caMensuel,
            IReadOnlyList<RepartitionCategorie> categories,
            bool margesVisibles,
            DateTime aujourdhui)
        {
            // Null inputs are replaced by empty values so that every later step can read them
            // without a null check; a blank name falls back to a generic label used in every
            // sentence.
            var s = new SyntheseBuilder();
            kpis ??= new DashboardKpis();
            caMensuel ??= Array.Empty<SeriePoint>();
            categories ??= Array.Empty<RepartitionCategorie>();
            employe = string.IsNullOrWhiteSpace(employe) ? "cet employé" : employe.Trim();

            // A period that has neither sales nor revenue yields a single message and no data
            // rows. A positive CA with zero sales still goes through the full analysis.
            if (kpis.NbVentes == 0 && kpis.CA <= 0m)
            {
                s.Info($"Aucune vente attribuée à {employe} sur la période.");
                return s.Construire();
            }

            var serie = caMensuel.OrderBy(p => p.Cle).ToList();
            // The key has the form year × 100 + month, so 15 March 2024 gives 202403. The month
            // with this key is partial and is left out of every comparison.
            int cleEnCours = aujourdhui.Year * 100 + aujourdhui.Month;
            var complet = serie.Where(p => p.Cle != cleEnCours).ToList();

            s.Donnee("Employé", employe)
             .Donnee("CA", Fmt.Da(kpis.CA))
             .Donnee("Nombre de ventes", Fmt.N(kpis.NbVentes))
             .Donnee("Ticket moyen", Fmt.Da(kpis.TicketMoyen))
             .Donnee("Lignes par vente", Decimale(kpis.LignesParVente))
             .Donnee("Unités vendues", Fmt.N(kpis.Unites));

            // Les marges ne figurent jamais dans une réponse à un utilisateur qui n'y a pas droit.
            if (margesVisibles)
                s.Donnee("Marge", Fmt.Da(kpis.Marge)).Donnee("Taux de marge (marge / CA)", Fmt.Pct(kpis.TauxMarge));

            // Each share is taken against the total CA, so these five shares can add up to less
            // than 100 %. A category's margin rate falls back to 0 when its CA is zero or
            // negative.
            foreach (var c in categories.Take(5))
                s.Donnee("Catégorie " + c.Display,
                    $"CA {Fmt.Da(c.CA)} ({Fmt.Pct(Fmt.Part(c.CA, kpis.CA))}), {Fmt.Pluriel(c.NbVentes, "vente")}"
                    + (margesVisibles ? $", marge {Fmt.Pct(c.CA > 0 ? Fmt.Part(c.Marge, c.CA) : 0)}" : ""));

            // Only the 12 most recent months are listed. The current month is still shown, with a
            // marker, even though the trend excludes it.
            foreach (var p in serie.TakeLast(12))
                s.Donnee("CA " + p.Label + (p.Cle == cleEnCours ? " (en cours)" : ""), Fmt.Da(p.Valeur));

            if (nonAttribue)
                s.Attention($"{Fmt.Da(kpis.CA)} de ventes ({Fmt.Pluriel(kpis.NbVentes, "vente")}) ne sont rattachées à aucun employé.")
                 .Recommander("Demander à chaque vendeur de s'identifier avec son code avant d'encaisser : sans cela, ses ventes restent sous « Admin / non attribué » et sa fiche est incomplète.", false);

            s.Info($"{employe} : {Fmt.Pluriel(kpis.NbVentes, "vente")} pour {Fmt.Da(kpis.CA)}, ticket moyen de "
                   + $"{Fmt.Da(kpis.TicketMoyen)} et {Decimale(kpis.LignesParVente)} ligne(s) par vente.");

            // Once the overall margin is negative, only that alert is raised. The per-category
            // check runs only when the overall margin is zero or positive.
            if (margesVisibles && kpis.CA > 0m)
            {
                if (kpis.Marge < 0m)
                {
                    s.Alerte($"La marge des ventes attribuées à {employe} est négative : {Fmt.Da(kpis.Marge)}.")
                     .Recommander("Contrôler les remises accordées en caisse et les prix modifiés sur ces ventes, ainsi que les prix d'achat saisis sur les lots vendus.", true);
                }
                else
                {
                    var negatives = categories.Where(c => c.CA > 0 && c.Marge < 0).ToList();
                    if (negatives.Count > 0)
                        s.Alerte("Marge négative sur la catégorie " + Fmt.Liste(negatives.Select(c => c.Display + " (" + Fmt.Da(c.Marge) + ")"), 5) + ".")
                         .Recommander("Vérifier les prix de vente et les remises appliqués à cette catégorie : des produits sont vendus sous leur coût d'achat.", true);
                }
            }

            // La part de parapharmacie est déduite de la répartition par catégorie.
            if (kpis.CA > 0m && categories.Count > 0)
            {
                // The list is sorted again here instead of trusting the order it arrived in. The
                // parapharmacy share is 0 when no category has that exact name, so a missing
                // category also counts as a weak share.
                var dominante = categories.OrderByDescending(c => c.CA).First();
                var para = categories.FirstOrDefault(c => c.Categorie == "Parapharmacie");
                double partPara = para != null ? Fmt.Part(para.CA, kpis.CA) : 0;
                s.Info($"{dominante.Display} représente {Fmt.Pct(Fmt.Part(dominante.CA, kpis.CA))} du CA ; la parapharmacie {Fmt.Pct(partPara)}.");

                // Below 30 sales a share is not meaningful, so no recommendation is made.
                if (kpis.NbVentes >= VentesMinimum && partPara < PartParapharmacieFaible)
                    s.Recommander("Accompagner le conseil associé à l'ordonnance (hydratation, vitamines, soins) et comparer les ventes mixtes de l'équipe dans « Analyse équipe ».", false);
            }

            // Here the last three complete months are compared with the three before them. With
            // January to June at 10, 10, 10, 8, 8, 8, the rise is 24 against 30, which is −20 %
            // and passes the 15 % threshold.
            if (complet.Count >= 6)
            {
                decimal recent = complet.TakeLast(3).Sum(p => p.Valeur);
                decimal avant = complet.Skip(complet.Count - 6).Take(3).Sum(p => p.Valeur);
                // When the earlier quarter is zero or negative there is no base to measure a rate
                // against, so no trend is stated.
                if (avant > 0)
                {
                    double? variation = Fmt.Variation(avant, recent);
                    // A variation strictly between −15 % and +15 %, or with no value, produces no
                    // message.
                    if (variation is double v && v <= -VariationTendance)
                        s.Attention($"Le CA de {employe} baisse de {Fmt.Pct(-v)} sur les 3 derniers mois complets par rapport aux 3 précédents.")
                         .Recommander("Rapprocher cette baisse du planning (congés, horaires, poste occupé) avant d'en tirer une conclusion : un temps de comptoir réduit suffit à l'expliquer.", false);
                    else if (variation is double w && w >= VariationTendance)
                        s.Positif($"Le CA de {employe} progresse de {Fmt.Pct(w)} sur les 3 derniers mois complets par rapport aux 3 précédents.");
                }
            }

            if (complet.Count >= 3)
            {
                // On a tie, the month listed first in key order is the one reported, both for the
                // strongest and for the weakest month.
                var meilleur = complet.OrderByDescending(p => p.Valeur).First();
                var faible = complet.OrderBy(p => p.Valeur).First();
                s.Info($"Mois le plus fort : {meilleur.Label} ({Fmt.Da(meilleur.Valeur)}) ; le plus faible : {faible.Label} ({Fmt.Da(faible.Valeur)}).");
            }

            var enCours = serie.FirstOrDefault(p => p.Cle == cleEnCours);
            if (enCours != null)
                s.Info($"{enCours.Label} est en cours : ses chiffres sont partiels et ne sont pas comparés aux autres mois.");

            return s.Construire();
        }

        /// <summary>
        /// This uses the French format whatever the user's culture is: 2.5 becomes "2,5" and 3.04
        /// becomes "3".
        /// </summary>
        private static string Decimale(decimal v) => v.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));
    }
}
