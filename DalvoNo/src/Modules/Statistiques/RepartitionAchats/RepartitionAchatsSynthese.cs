using System;
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.RepartitionAchats
{
    /// <summary>
    /// Synthèse d'aide à la décision du bloc « Répartition des achats ». Lecture
    /// seule : signale la concentration chez un seul fournisseur, les pics
    /// d'achat et la tendance sur les derniers mois.
    /// </summary>
    public static class RepartitionAchatsSynthese
    {
        // % du total des achats nets à partir duquel un fournisseur unique est signalé.
        public const double PartFournisseurDominante = 60;
        // % en deçà duquel la répartition est jugée saine. Entre 35 et 60, on
        // reste neutre : ni « trop dépendant » ni un bon point affirmé à tort.
        public const double PartRepartitionSaine = 35;
        // Pic d'achat mensuel = mois dont les achats nets dépassent 1,5 × la
        // moyenne des autres mois.
        public const double FacteurPic = 1.5;
        // Variation mensuelle à partir de laquelle les achats sont signalés en hausse.
        public const double VariationTendance = 20;
        // Période inférieure à 4 semaines : une seule livraison peut fausser les parts.
        public const int JoursPeriodeCourte = 28;
        // Écart relatif tolérable entre deux totaux des mêmes achats, au-delà
        // duquel une anomalie est signalée.
        public const double ToleranceCoherenceAxes = 0.01;

        /// <summary>
        /// Écart relatif de deux montants rapporté au plus grand des deux — 0 si
        /// les deux valent 0.
        /// </summary>
        private static decimal Ecart(decimal a, decimal b)
        {
            // Dividing by the larger absolute value keeps the gap symmetric and between 0 and 1
            // (or up to 2 when signs differ): 100 vs 99 gives 0.01, the tolerance limit.
            decimal plusGrand = Math.Max(Math.Abs(a), Math.Abs(b));
            return plusGrand == 0 ? 0 : Math.Abs(a - b) / plusGrand;
        }

        /// <summary>
        /// Inputs may be null and are treated as empty; the journal total is optional, and without
        /// it only the two axes are compared against each other.
        /// </summary>
        public static SyntheseResultat Construire(
            IReadOnlyList<AchatTypeRow> types,
            IReadOnlyList<AchatFournisseurRow> fournisseurs,
            IReadOnlyList<AchatMoisRow> mois,
            DateTime du, DateTime au, DateTime aujourdhui,
            decimal? totalJournal = null)
        {
            var b = new SyntheseBuilder();
            types ??= new List<AchatTypeRow>();
            fournisseurs ??= new List<AchatFournisseurRow>();
            mois ??= new List<AchatMoisRow>();

            // The type axis is the reference total: every share below, suppliers included, is
            // computed against it so percentages stay comparable.
            decimal total = types.Sum(t => t.Net);

            // Empty rows or all-zero nets end the summary early, so no share is ever computed on a
            // zero total.
            if ((types.Count == 0 && fournisseurs.Count == 0)
                || (total == 0 && types.All(t => t.Net == 0)))
            {
                b.Info("Aucun achat enregistré sur la période.");
                return b.Construire();
            }

            decimal totalFournisseurs = fournisseurs.Sum(f => f.Net);

            // Mêmes achats présentés selon deux axes : s'ils ne se recollent pas,
            // rien d'autre n'est dit — une part recalculée sur un faux total
            // ferait conclure des choses erronées.
            string anomalie = null;
            // The journal check runs first and wins: when both checks would fail, only the journal
            // discrepancy is reported.
            if (totalJournal is decimal journal
                && Ecart(total, journal) > (decimal)ToleranceCoherenceAxes)
            {
                anomalie = $"Les statistiques ({Fmt.Da(total)}) ne correspondent pas au journal des achats "
                    + $"({Fmt.Da(journal)}) sur la période.";
            }
            else if (total != 0 && Ecart(total, totalFournisseurs) > (decimal)ToleranceCoherenceAxes)
            {
                anomalie = $"Chiffres incohérents entre les deux axes : {Fmt.Da(total)} par type de produit "
                    + $"contre {Fmt.Da(totalFournisseurs)} par fournisseur.";
            }

            if (anomalie != null)
            {
                b.Attention(anomalie + " Aucune conclusion n'est tirée de ces montants tant que l'écart n'est pas résolu.")
                    .Recommander("Lancer « Tout recalculer » dans Contrôles & alertes : les statistiques sont reconstruites "
                        + "à partir des entrées, sans attendre le calcul de nuit. Si l'écart persiste, le signaler — "
                        + "le journal des achats fait foi.", false);
                return b.Construire();
            }

            // Both bounds are inclusive: from 1 to 31 January gives 31 days.
            int nombreJours = (au.Date - du.Date).Days + 1;

            // === Lecture factuelle ===
            b.Donnee("Période", $"{du:dd/MM/yyyy} – {au:dd/MM/yyyy} ({Fmt.Pluriel(nombreJours, "jour")})")
             .Donnee("Total des achats nets (avoirs déduits)", Fmt.Da(total))
             .Donnee("TVA sur achats", Fmt.Da(types.Sum(t => t.Tva)))
             .Donnee("Quantité achetée (boîtes)", Fmt.N(types.Sum(t => t.Qte)))
             .Donnee("Nombre de fournisseurs", Fmt.N(fournisseurs.Count));

            foreach (var t in types)
                b.Donnee("Type " + t.Type, Fmt.Da(t.Net) + " (" + Fmt.Pct(Fmt.Part(t.Net, total)) + ")");

            // Only the ten largest suppliers are listed, but the supplier count above covers all
            // of them.
            foreach (var f in fournisseurs.OrderByDescending(f => f.Net).Take(10))
                b.Donnee("Fournisseur " + f.Fournisseur, Fmt.Da(f.Net) + " (" + Fmt.Pct(Fmt.Part(f.Net, total)) + ")");

            foreach (var m in mois.Take(13))
                b.Donnee("Mois " + m.Mois, Fmt.Da(m.Net));

            // Total net négatif : les avoirs dépassent les achats. Aucune
            // conclusion sur la concentration ou le panier — les parts seraient
            // fausses — on demande de vérifier les avoirs saisis.
            if (total < 0)
            {
                b.Attention("Les avoirs dépassent les achats sur la période : total net de " + Fmt.Da(total) + ".")
                    .Recommander("Vérifier que les avoirs fournisseurs saisis correspondent bien à des retours réels "
                        + "et qu'aucune facture d'achat n'a été oubliée.", false);
                return b.Construire();
            }

            if (nombreJours < JoursPeriodeCourte)
                b.Info("Période courte (" + Fmt.Pluriel(nombreJours, "jour") + ") : une seule livraison peut faire varier fortement les parts.");

            // Les avoirs diminuent le net d'un fournisseur : un fournisseur à net
            // nul ou négatif ne peut pas dominer les achats — on ne garde que ceux
            // au net positif, triés par montant décroissant, et la part se calcule
            // sur le même total qu'ailleurs.
            List<AchatFournisseurRow> fou = fournisseurs.Where(f => f.Net > 0).OrderByDescending(f => f.Net).ToList();
            // A single supplier with a positive net is flagged even if credit notes from others
            // make its share exceed 100 %.
            if (fou.Count == 1)
            {
                b.Attention($"Tous les achats de la période ont été faits chez {fou[0].Fournisseur} ({Fmt.Da(fou[0].Net)}).")
                    .Recommander("Demander les conditions (remises, unités gratuites) d'un second grossiste pour pouvoir comparer et négocier.",
                        false);
            }
            else if (fou.Count > 1)
            {
                AchatFournisseurRow premier = fou[0];
                // The share is taken against the overall net, which credit notes at other
                // suppliers reduce, so it can be higher than the leader's share of gross
                // purchases.
                double part = Fmt.Part(premier.Net, total);
                if (part >= PartFournisseurDominante)
                {
                    b.Attention($"{premier.Fournisseur} concentre {Fmt.Pct(part)} des achats ({Fmt.Da(premier.Net)}) : forte dépendance à ce fournisseur.")
                        .Recommander("Mettre " + premier.Fournisseur + " en concurrence avec un autre grossiste sur les produits les plus achetés, "
                            + "ou s'appuyer sur ce volume pour négocier une meilleure remise.", false);
                }
                else if (fou.Count >= 3 && part < PartRepartitionSaine)
                {
                    b.Positif($"Achats bien répartis entre {Fmt.Pluriel(fou.Count, "fournisseur")} : le premier, {premier.Fournisseur}, n'en représente que {Fmt.Pct(part)}.");
                }
                else
                {
                    b.Info($"Premier fournisseur de la période : {premier.Fournisseur}, {Fmt.Da(premier.Net)} ({Fmt.Pct(part)} des achats).");
                }
            }

            // Avoirs plus importants que les achats → net négatif, information neutre.
            List<AchatFournisseurRow> avoirs = fournisseurs.Where(f => f.Net < 0).ToList();
            if (avoirs.Count > 0)
                b.Info("Plus d'avoirs que d'achats chez " + Fmt.Liste(avoirs.Select(f => f.Fournisseur + " (" + Fmt.Da(f.Net) + ")"), 3) + " sur la période.");

            var nets = types.Where(t => t.Net > 0).OrderByDescending(t => t.Net).ToList();
            if (nets.Count > 0 && total > 0)
                b.Info("Répartition par type : " + Fmt.Liste(nets.Select(t => t.Type + " " + Fmt.Pct(Fmt.Part(t.Net, total))), 5) + ".");

            // === A — Tendance & anomalies mensuelles ===
            List<AchatMoisRow> lignes = mois
                .Where(m => m.Annee > 0 && m.MoisNum >= 1 && m.MoisNum <= 12)
                .Where(m =>
                {
                    // Un mois est « analysable » s'il est entier dans la période
                    // choisie ET s'est clos — un mois en cours est forcément
                    // incomplet et fausserait aussi bien le pic que la variation.
                    var debut = new DateTime(m.Annee, m.MoisNum, 1);
                    // Last day of the month: 1 February + 1 month − 1 day = 28 or 29 February.
                    var fin = debut.AddMonths(1).AddDays(-1);
                    // A month ending today is excluded; it must have ended strictly before today's
                    // date.
                    return debut >= du.Date && fin <= au.Date && fin < aujourdhui.Date;
                })
                .OrderBy(m => m.Annee).ThenBy(m => m.MoisNum).ToList();
            // With fewer than three complete months, the average of the other months rests on a
            // single month and a spike means little.
            if (lignes.Count >= 3)
            {
                AchatMoisRow pic = lignes.OrderByDescending(m => m.Net).First();
                // The spike is excluded by reference, so another month with the same amount still
                // counts in the average.
                decimal moyenneAutres = lignes.Where(m => !ReferenceEquals(m, pic)).ToList().Average(m => m.Net);
                if (moyenneAutres > 0 && pic.Net > moyenneAutres * (decimal)FacteurPic)
                {
                    b.Attention($"Pic d'achats en {pic.Mois} : {Fmt.Da(pic.Net)}, contre {Fmt.Da(moyenneAutres)} en moyenne les autres mois.")
                        .Recommander("Vérifier que la marchandise achetée en " + pic.Mois
                            + " s'écoule : repérer dans « Stock & Péremption » les lots qui dorment ou approchent de la péremption.", false);
                }

                if (lignes.Count >= 6)
                {
                    var derniers = lignes.TakeLast(3).ToList();
                    // Months 6 to 4 before the end, compared with the last three: with 8 months,
                    // months 3–5 against 6–8.
                    var precedents = lignes.Skip(lignes.Count - 6).Take(3).ToList();
                    decimal aPrecedent = precedents.Sum(m => m.Net);
                    decimal aDernier = derniers.Sum(m => m.Net);
                    // A zero or negative earlier quarter gives no meaningful percentage, so the
                    // trend is skipped.
                    if (aPrecedent > 0)
                    {
                        double? variation = Fmt.Variation(aPrecedent, aDernier);
                        if (variation is double v && v >= VariationTendance)
                        {
                            b.Attention("Les achats augmentent de " + Fmt.Pct(v) + " sur les 3 derniers mois complets par rapport aux 3 précédents.")
                                .Recommander("Comparer cette hausse à l'évolution des ventes dans « Comparaison mensuelle » : "
                                    + "des achats qui montent plus vite que les ventes gonflent le stock et la dette fournisseurs.", false);
                        }
                        else if (variation is double v2 && v2 <= -VariationTendance)
                        {
                            b.Info("Les achats reculent de " + Fmt.Pct(-v2) + " sur les 3 derniers mois complets par rapport aux 3 précédents.");
                        }
                    }
                }
            }

            return b.Construire();
        }
    }
}
