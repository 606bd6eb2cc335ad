/*
 * Turns dashboard figures that are already loaded into a written synthesis. The inputs are the
 * KPIs, the monthly revenue and margin series, and the channel, category and seller breakdowns.
 * Each section adds data lines and info, positive, attention or alert messages, some with a
 * recommendation, to one SyntheseBuilder, which Construire finally builds. Null inputs become
 * empty ones, and a period without sales yields a single info message. Margin figures and margin
 * checks appear only when voirMarges is true. Month-to-month comparisons use only months that lie
 * wholly inside the period and have already ended.
 */
using System.Globalization;
using DalvoNo.Modules.Statistiques.Query;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.Dashboard;

public static class StatistiquesDashboardSynthese
{
    /// <summary>
    /// Used for the lines-per-sale figure so that it prints with a decimal comma, e.g. 1.4 becomes
    /// "1,4".
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Taux de marge faible (en % du CA).</summary>
    public const double MargeAlerte = 13;

    /// <summary>Marge modérée (en % du CA).</summary>
    public const double MargeFaible = 18;

    /// <summary>Écart au taux de marge global porté par un même mois, en points de pourcentage.</summary>
    public const double EcartMargeMois = 8;

    /// <summary>Nombre de ventes à partir duquel le panier moyen est interprétable.</summary>
    public const int VentesMinPanier = 100;

    /// <summary>Lignes par vente sous laquelle le panier est jugé court (opportunité de conseil associé).</summary>
    public const decimal LignesParVenteFaible = 1.3m;

    /// <summary>Variation mensuelle signalée, en pourcentage.</summary>
    public const double VariationMoisSignificative = 15;

    /// <summary>Part du chiffre d'affaires au-delà de laquelle le tiers payant CHIFA est jugé lourd.</summary>
    public const double PartChifaForte = 60;

    /// <summary>Part du chiffre d'affaires sous laquelle la parapharmacie est jugée faible.</summary>
    public const double PartParapharmacieFaible = 10;

    /// <summary>Part d'un vendeur au-delà de laquelle le comptoir repose sur une seule personne.</summary>
    public const double PartVendeurForte = 60;

    /// <summary>Construit la synthèse depuis les indicateurs et les séries déjà chargés par le dashboard.</summary>
    public static SyntheseResultat Construire(
        DashboardKpis kpis,
        IReadOnlyList<SeriePoint> ca,
        IReadOnlyList<SeriePoint> marge,
        IReadOnlyList<RepartitionCanal> canaux,
        IReadOnlyList<RepartitionCategorie> categories,
        IReadOnlyList<LeaderboardLigne> vendeurs,
        DateTime du,
        DateTime au,
        DateTime aujourdhui,
        bool voirMarges)
    {
        // The null inputs are replaced by empty collections so that every later LINQ call runs on
        // them. On an empty ca, All returns true, so in that case the early return depends only on
        // kpis.CA.
        var b = new SyntheseBuilder();
        kpis ??= new DashboardKpis();
        ca ??= [];
        marge ??= [];
        canaux ??= [];
        categories ??= [];
        vendeurs ??= [];

        // Dropping the time of day lets complet compare whole days: a period ending on 31/03 at
        // 18:00 still counts as covering all of March.
        du = du.Date;
        au = au.Date;

        // Stops with a single message when neither the KPI nor any monthly point shows positive
        // revenue.
        if (kpis.CA <= 0 && ca.All(p => p.Valeur <= 0))
        {
            b.Info($"Aucune vente enregistrée du {du:dd/MM/yyyy} au {au:dd/MM/yyyy}.");
            return b.Construire();
        }

        b.Donnee("Période", $"{du:dd/MM/yyyy} – {au:dd/MM/yyyy}")
         .Donnee("Chiffre d'affaires", Fmt.Da(kpis.CA))
         .Donnee("Nombre de ventes", Fmt.N(kpis.NbVentes))
         .Donnee("Ticket moyen", Fmt.Da(kpis.TicketMoyen))
         .Donnee("Lignes par vente", kpis.LignesParVente.ToString("0.0", Fr))
         .Donnee("Unités vendues", Fmt.N(kpis.Unites));

        if (voirMarges)
        {
            b.Donnee("Marge", Fmt.Da(kpis.Marge))
             .Donnee("Taux de marge (sur CA)", Fmt.Pct(kpis.TauxMarge));
        }

        // The checks are exclusive and run in order: a negative margin first, then a rate below
        // 13, then below 18, otherwise a healthy margin. For example, a rate of 15 gives the
        // "modest" warning. The CA > 0 guard keeps a rate computed on no revenue from being
        // judged.
        if (voirMarges && kpis.CA > 0)
        {
            if (kpis.Marge < 0)
                b.Alerte("Les ventes de la période sont à perte : marge de " + Fmt.Da(kpis.Marge) + ".")
                 .Recommander("Contrôler les prix d'achat saisis sur les entrées (remises, unités gratuites) : une marge négative vient le plus souvent d'un coût d'achat mal saisi.", true);
            else if (kpis.TauxMarge < MargeAlerte)
                b.Alerte($"Taux de marge très faible : {Fmt.Pct(kpis.TauxMarge)} du CA ({Fmt.Da(kpis.Marge)}).")
                 .Recommander("Vérifier les remises accordées en caisse et les prix de vente de la parapharmacie, puis renégocier les remises des principaux fournisseurs.", true);
            else if (kpis.TauxMarge < MargeFaible)
                b.Attention("Taux de marge modeste : " + Fmt.Pct(kpis.TauxMarge) + " du CA.")
                 .Recommander("Repérer les catégories et les pièces à faible marge dans « CA détaillé ».");
            else
                b.Positif($"Marge saine : {Fmt.Pct(kpis.TauxMarge)} du CA, soit {Fmt.Da(kpis.Marge)}.");
        }

        // Below 100 sales, nothing is said about baskets. A LignesParVente of 0 is not treated as
        // short and falls through to the info line.
        if (kpis.NbVentes >= VentesMinPanier)
        {
            if (kpis.LignesParVente > 0 && kpis.LignesParVente < LignesParVenteFaible)
                b.Attention($"Paniers très courts : {kpis.LignesParVente.ToString("0.0", Fr)} ligne par vente en moyenne, pour un ticket moyen de {Fmt.Da(kpis.TicketMoyen)}.")
                 .Recommander("Former l'équipe au conseil associé (vitamines, soins, dispositifs en complément d'une ordonnance) et placer des produits d'appel près de la caisse.");
            else
                b.Info(Fmt.Pluriel(kpis.NbVentes, "vente") + ", ticket moyen de " + Fmt.Da(kpis.TicketMoyen) + ".");
        }

        // Summing per key keeps ToDictionary from throwing when the margin series repeats a month.
        var margeParMois = marge.GroupBy(p => p.Cle).ToDictionary(g => g.Key, g => g.Sum(p => p.Valeur));
        // Cle is read as year × 100 + month, e.g. 202403 gives March 2024, from 01/03 to 31/03.
        // The month is complete only if the period covers both of those days and today is after
        // 31/03. A key with a year below 1 or a month outside 1–12 counts as partial.
        bool complet(SeriePoint p)
        {
            int year = p.Cle / 100, m = p.Cle % 100;
            if (year < 1 || m < 1 || m > 12)
                return false;
            var start = new DateTime(year, m, 1);
            var end = start.AddMonths(1).AddDays(-1);
            return du <= start && au >= end && end < aujourdhui.Date;
        }

        // Months with zero or negative revenue are left out everywhere below. Sorting by key puts
        // the rest in chronological order.
        var mois = ca.Where(p => p.Valeur > 0).OrderBy(p => p.Cle).ToList();
        foreach (var p in mois)
            b.Donnee("CA " + p.Label + (complet(p) ? "" : " (partiel)"),
                     Fmt.Da(p.Valeur) + (voirMarges && margeParMois.TryGetValue(p.Cle, out var mo) ? $", marge {Fmt.Da(mo)} ({Fmt.Pct(Fmt.Part(mo, p.Valeur))})" : ""));

        // At least three complete months are needed, so that the last one is compared with the
        // mean of at least two earlier months.
        var moisComplets = mois.Where(complet).ToList();
        if (moisComplets.Count >= 3)
        {
            var meilleur = moisComplets.OrderByDescending(p => p.Valeur).First();
            var plusFaible = moisComplets.OrderBy(p => p.Valeur).First();
            // When every complete month has the same revenue, no best/worst message is written.
            if (meilleur.Valeur != plusFaible.Valeur)
                b.Info($"Meilleur mois : {meilleur.Label} ({Fmt.Da(meilleur.Valeur)}) ; le plus faible : {plusFaible.Label} ({Fmt.Da(plusFaible.Valeur)}).");

            // The last complete month is compared with the average of the earlier complete months.
            // Fmt.Variation may give no value, and then nothing is said. A variation between −15
            // and +15 is also left silent.
            var dernier = moisComplets[^1];
            var moyenneReste = moisComplets.Take(moisComplets.Count - 1).Average(p => p.Valeur);
            if (Fmt.Variation(moyenneReste, dernier.Valeur) is { } v)
            {
                if (v <= -VariationMoisSignificative)
                    b.Attention($"{dernier.Label} est en retrait de {Fmt.Pct(-v)} sur la moyenne des mois précédents ({Fmt.Da(moyenneReste)}).")
                     .Recommander("Comparer ce mois à celui de l'année passée dans « Comparaison mensuelle » pour distinguer un effet saisonnier d'une vraie baisse.");
                else if (v >= VariationMoisSignificative)
                    b.Positif($"{dernier.Label} dépasse de {Fmt.Pct(v)} la moyenne des mois précédents ({Fmt.Da(moyenneReste)}).");
            }
        }

        // A complete month is flagged when its margin share falls more than 8 points below the
        // global rate. For example, with a global rate of 25, any month under 17 is listed. Months
        // with no margin entry are skipped.
        if (voirMarges && kpis.CA > 0 && kpis.Marge > 0)
        {
            var sousMarge = moisComplets
                .Where(p => margeParMois.TryGetValue(p.Cle, out var m) && Fmt.Part(m, p.Valeur) < kpis.TauxMarge - EcartMargeMois)
                .ToList();
            if (sousMarge.Count > 0)
                b.Attention($"Marge nettement sous la moyenne ({Fmt.Pct(kpis.TauxMarge)}) en {Fmt.Liste(sousMarge.Select(p => p.Label + " (" + Fmt.Pct(Fmt.Part(margeParMois[p.Cle], p.Valeur)) + ")"), 5)}.")
                 .Recommander("Examiner ces mois dans « Bénéfice » et « CA détaillé » : remises exceptionnelles, prix modifiés ou lots achetés plus cher.");
        }

        // Channels whose total revenue is zero or negative are not analysed at all. Channels with
        // zero revenue get no data line, but negative ones still do.
        var totalCanaux = canaux.Sum(c => c.CA);
        if (totalCanaux > 0)
        {
            foreach (var c in canaux.Where(x => x.CA != 0))
                b.Donnee("Canal " + c.Display, $"{Fmt.Da(c.CA)} ({Fmt.Pct(Fmt.Part(c.CA, totalCanaux))}), {Fmt.Pluriel(c.NbVentes, "vente")}"
                    + (voirMarges ? ", marge " + Fmt.Pct(Fmt.Part(c.Marge, c.CA)) : ""));

            // The CHIFA channel is found by its code, ignoring case. If it is missing, its share
            // is 0 and no CHIFA message is written.
            var chifa = canaux.FirstOrDefault(c => string.Equals(c.Canal, "Chifa", StringComparison.OrdinalIgnoreCase));
            double partChifa = chifa != null ? Fmt.Part(chifa.CA, totalCanaux) : 0;
            if (partChifa >= PartChifaForte)
                b.Attention("Le tiers payant CHIFA pèse " + Fmt.Pct(partChifa) + " du chiffre d'affaires.")
                 .Recommander("Suivre les bordereaux et les rejets dans « Statistiques CHIFA » : chaque facture rejetée ou payée en retard pèse directement sur la trésorerie.");
            else if (chifa != null && chifa.CA > 0)
                b.Info("Le tiers payant CHIFA représente " + Fmt.Pct(partChifa) + " du chiffre d'affaires.");

            if (voirMarges)
            {
                // Only channels with positive revenue and a negative margin count as sold at a
                // loss.
                var aPerte = canaux.Where(c => c.CA > 0 && c.Marge < 0).ToList();
                if (aPerte.Count > 0)
                    b.Alerte("Canal vendu à perte : " + Fmt.Liste(aPerte.Select(c => c.Display + " (" + Fmt.Da(c.Marge) + ")"), 5) + ".")
                     .Recommander("Vérifier les prix de vente et les coûts d'achat des produits de ce canal : une vente sous le coût n'est jamais volontaire.", true);
            }
        }

        var totalCat = categories.Sum(c => c.CA);
        if (totalCat > 0)
        {
            foreach (var c in categories.Where(x => x.CA != 0))
                b.Donnee("Catégorie " + c.Display, Fmt.Da(c.CA) + " (" + Fmt.Pct(Fmt.Part(c.CA, totalCat)) + ")"
                    + (voirMarges ? ", marge " + Fmt.Pct(Fmt.Part(c.Marge, c.CA)) : ""));

            // If there is no parapharmacie category, its share is 0. That is below 10, so the
            // low-share warning is still written.
            var parapharmacie = categories.FirstOrDefault(c => string.Equals(c.Categorie, "Parapharmacie", StringComparison.OrdinalIgnoreCase));
            double partPara = parapharmacie != null ? Fmt.Part(parapharmacie.CA, totalCat) : 0;
            if (partPara < PartParapharmacieFaible)
                b.Attention("La parapharmacie ne fait que " + Fmt.Pct(partPara) + " du chiffre d'affaires.")
                 .Recommander("Développer le rayon parapharmacie (vitrine, mise en avant saisonnière, conseil au comptoir) : ses prix sont libres, c'est le levier de marge de l'officine.");
            else
                b.Info("La parapharmacie représente " + Fmt.Pct(partPara) + " du chiffre d'affaires.");

            var medicament = categories.FirstOrDefault(c => string.Equals(c.Categorie, "Medicament", StringComparison.OrdinalIgnoreCase));
            // The margin rates are compared only when both categories exist with positive revenue,
            // so each rate is computed on a non-zero base.
            if (voirMarges && parapharmacie != null && medicament != null && parapharmacie.CA > 0 && medicament.CA > 0)
            {
                double tauxPara = Fmt.Part(parapharmacie.Marge, parapharmacie.CA);
                double tauxMed = Fmt.Part(medicament.Marge, medicament.CA);
                if (tauxPara < tauxMed)
                    b.Attention($"La parapharmacie marge moins que le médicament ({Fmt.Pct(tauxPara)} contre {Fmt.Pct(tauxMed)} du CA).")
                     .Recommander("Revoir les prix de vente de la parapharmacie : ils sont libres et devraient dégager plus de marge que le médicament.");
            }
        }

        // Sellers without positive revenue are dropped and the rest are sorted by revenue. Data
        // lines are written for the top five only, but shares are computed over all the remaining
        // sellers.
        var vendeursClasses = vendeurs.Where(v => v.CA > 0).OrderByDescending(v => v.CA).ToList();
        decimal totalVendeurs = vendeursClasses.Sum(v => v.CA);
        // A single seller would always hold 100 %, so the section needs at least two.
        if (vendeursClasses.Count >= 2 && totalVendeurs > 0)
        {
            foreach (var v in vendeursClasses.Take(5))
                b.Donnee("Vendeur " + v.Nom, $"{Fmt.Da(v.CA)} ({Fmt.Pct(Fmt.Part(v.CA, totalVendeurs))}), {Fmt.Pluriel(v.NbVentes, "vente")}");

            // For example, a leader with 700 out of a 1000 total has a share of 70, which reaches
            // 60 and triggers the single-person message.
            double part = Fmt.Part(vendeursClasses[0].CA, totalVendeurs);
            if (part >= PartVendeurForte)
                b.Info(vendeursClasses[0].Nom + " réalise " + Fmt.Pct(part) + " du chiffre d'affaires : le comptoir repose sur une seule personne.")
                 .Recommander("Comparer l'activité de chaque membre de l'équipe dans « Perf. employés » et prévoir une relève sur ses jours d'absence.");
        }

        // This note is written only when at least one listed month is partial and more than one
        // month is shown.
        if (mois.Any(p => !complet(p)) && mois.Count > 1)
            b.Info("Les mois incomplets (début de période ou mois en cours) sont exclus des comparaisons entre mois.");

        return b.Construire();
    }
}
