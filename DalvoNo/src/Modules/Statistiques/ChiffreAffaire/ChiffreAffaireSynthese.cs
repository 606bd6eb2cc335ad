using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.ChiffreAffaire;

/// <summary>
/// Chiffre d'affaire : part des produits et des conventions, jours et mois porteurs, pics de
/// fréquentation, fournisseurs.
/// </summary>
public static class ChiffreAffaireSynthese
{
    /// <summary>Part du CA des 10 premiers produits au-delà de laquelle le chiffre d'affaire est jugé concentré.</summary>
    public const double PartTop10Forte = 50;

    /// <summary>Part du CA d'un seul produit au-delà de laquelle la rupture devient critique.</summary>
    public const double PartProduitForte = 15;

    /// <summary>Durée minimale (en jours) d'une période pour en tirer un rythme de vente.</summary>
    public const int JoursMinRythme = 14;

    /// <summary>Écart du CA moyen d'un jour (vs. la journée moyenne) au-delà duquel il est « fort »
    /// et où l'attention du pharmacien mérite d'être attirée.</summary>
    public const double EcartJourFort = 30;

    /// <summary>Part du CA d'une heure de pointe.</summary>
    public const double PartHeurePointe = 15;

    /// <summary>Part du CA des conventions (CHIFA) au-delà de laquelle la trésorerie dépend
    /// fortement du paiement des bordereaux.</summary>
    public const double PartConventionsForte = 60;

    /// <summary>Part des ventes CHIFA classées « Autres » (ni CNAS, ni CASNOS) à partir de laquelle le
    /// centre payeur est souvent incomplet sur les fiches.</summary>
    public const double PartAutresConventions = 10;

    /// <summary>Variation du mois le plus récent (vs. la moyenne mobile des mois précédents) au-delà
    /// de laquelle la tendance est signalée.</summary>
    public const double VariationMoisSignificative = 15;

    /// <summary>Part des achats d'un même fournisseur au-delà de laquelle la dépendance est forte.</summary>
    public const double PartFournisseurForte = 50;

    /// <summary>Durée minimale (en jours) pour comparer les achats au chiffre d'affaire : les écarts
    /// mensuels ne veulent rien dire sur une poignée de jours.</summary>
    public const int JoursMinAchats = 28;

    public static SyntheseResultat Construire(
        IReadOnlyList<ProduitCaRow> produits, decimal totalCa,
        IReadOnlyList<MoisCaRow> mois, IReadOnlyList<JourCaRow> jours,
        IReadOnlyList<HeureCaRow> heures, IReadOnlyList<FournisseurCaRow> fournisseurs,
        DateTime du, DateTime au, DateTime aujourdhui)
    {
        // Null lists are treated as empty, so every section below can enumerate them without null
        // checks.
        produits ??= [];
        mois ??= [];
        jours ??= [];
        heures ??= [];
        fournisseurs ??= [];

        // Only the dates count, and reversed bounds are swapped so the period is always du ≤ au.
        // Without this, times of day would cut into the day count and the month-completeness test.
        du = du.Date;
        au = au.Date;
        if (au < du)
        {
            (du, au) = (au, du);
        }
        // The day count includes both ends: 1 to 31 January gives 31 days, and a single day gives
        // 1. nbJours is therefore never below 1.
        int nbJours = (au - du).Days + 1;
        // A non-positive total falls back to the sum of the daily rows, so a caller that passes 0
        // still gets a summary as long as the daily rows carry sales.
        decimal ca = totalCa > 0 ? totalCa : jours.Sum(j => j.CaGlobal);
        var b = new SyntheseBuilder();

        if (ca <= 0)
        {
            b.Info($"Aucune vente enregistrée du {du:dd/MM/yyyy} au {au:dd/MM/yyyy}.");
            // With no sales, purchases are still reported. Passing 0 as the turnover keeps the
            // purchases-over-turnover warning from firing.
            AjouterFournisseurs(b, fournisseurs, 0, nbJours);
            return b.Construire();
        }

        b.Donnee("Période", $"{du:dd/MM/yyyy} – {au:dd/MM/yyyy} ({Fmt.Pluriel(nbJours, "jour")})")
         .Donnee("CA de la période", Fmt.Da(ca));

        // ---------- Produits ----------
        var classes = produits.Where(p => p.CA > 0).OrderByDescending(p => p.CA).ToList();
        if (classes.Count > 0)
        {
            foreach (var p in classes.Take(10))
            {
                b.Donnee($"Produit n°{p.Rang}",
                    $"{p.Produit} : {Fmt.Da(p.CA)} ({Fmt.Pct(Fmt.Part(p.CA, ca))}), {Fmt.N(p.Qte)} unités");
            }

            var premier = classes[0];
            double partPremier = Fmt.Part(premier.CA, ca);
            double partTop10 = Fmt.Part(classes.Take(10).Sum(p => p.CA), ca);
            b.Donnee("Part des 10 premiers produits", Fmt.Pct(partTop10));

            // The single-product warning can fire together with the top-10 warning. The two are
            // independent.
            if (partPremier >= PartProduitForte)
            {
                b.Attention($"{premier.Produit} fait à lui seul {Fmt.Pct(partPremier)} du chiffre d'affaire.")
                 .Recommander($"Sécuriser le stock {De(premier.Produit)} (seuil de commande, deux fournisseurs possibles) : une rupture sur ce produit se voit immédiatement dans la caisse.");
            }
            // The concentration warning needs at least ten products with sales. With fewer, the
            // top-10 share would trivially be 100%.
            if (classes.Count >= 10 && partTop10 >= PartTop10Forte)
            {
                b.Attention($"Chiffre d'affaire très concentré : les 10 premiers produits font {Fmt.Pct(partTop10)} des ventes.")
                 .Recommander($"Surveiller en priorité le stock de {Fmt.Liste(classes.Take(5).Select(p => p.Produit))} et vérifier leurs conditions d'achat : ce sont eux qui portent le chiffre.");
            }
            else if (classes.Count >= 3)
            {
                b.Info($"Produits les plus vendus : {Fmt.Liste(classes.Take(3).Select(p => $"{p.Produit} ({Fmt.Pct(Fmt.Part(p.CA, ca))})"))}.");
            }
        }

        // ---------- Mois ----------
        var moisClasses = mois.Where(m => m.CA > 0).OrderBy(m => m.Annee).ThenBy(m => m.MoisNum).ToList();
        foreach (var m in moisClasses)
        {
            b.Donnee(m.Mois + (MoisEstComplet(m) ? "" : " (partiel)"), Fmt.Da(m.CA));
        }

        var complets = moisClasses.Where(MoisEstComplet).ToList();
        // Best and worst months, and the trend, use complete months only. Partial months are still
        // listed above, with their label.
        if (complets.Count >= 3)
        {
            var best = complets.OrderByDescending(m => m.CA).First();
            var worst = complets.OrderBy(m => m.CA).First();
            if (best.CA != worst.CA)
            {
                b.Info($"Meilleur mois : {best.Mois} ({Fmt.Da(best.CA)}) ; le plus faible : {worst.Mois} ({Fmt.Da(worst.CA)}).");
            }

            // Le mois le plus récent comparé à la moyenne mobile des précédents : c'est lui qui
            // montre si la pharmacie est en train de porter plus ou moins.
            var dernier = complets[^1];
            // Requiring at least three complete months guarantees at least two earlier months for
            // the reference. For example, earlier months of 100 and 120 average 110, so a last
            // month of 90 is about −18% and is flagged.
            decimal reference = complets.Take(complets.Count - 1).Average(m => m.CA);
            double? variation = Fmt.Variation(reference, dernier.CA);
            if (variation is { } v)
            {
                if (v <= -VariationMoisSignificative)
                {
                    b.Attention($"{dernier.Mois} est en retrait de {Fmt.Pct(-v)} sur la moyenne des mois précédents ({Fmt.Da(reference)}).")
                     .Recommander("Comparer ce mois à celui de l'année passée dans « Comparaison mensuelle » pour distinguer un effet saisonnier d'une vraie baisse.");
                }
                else if (v >= VariationMoisSignificative)
                {
                    b.Positif($"{dernier.Mois} dépasse de {Fmt.Pct(v)} la moyenne des mois précédents ({Fmt.Da(reference)}).");
                }
            }
        }

        // ---------- Jours de la semaine ----------
        var jActifs = jours.Where(j => j.CaGlobal > 0 && j.JourSemaine is >= 1 and <= 7).ToList();
        if (nbJours >= JoursMinRythme && jActifs.Count >= 3)
        {
            // Un jour excédentaire a forcément plus d'occurrences qu'un autre : on compare des moyennes.
            var parJourMoyen = jActifs.Select(j => (Jour: j, Moyen: j.CaGlobal / Math.Max(1, Occurrences(du, au, j.JourSemaine)))).OrderByDescending(x => x.Moyen).ToList();
            foreach (var (j, moyen) in parJourMoyen)
            {
                b.Donnee($"CA moyen du {j.Jour}", Fmt.Da(moyen));
            }

            var (jourFort, moyenFort) = parJourMoyen[0];
            var (jourCalme, _) = parJourMoyen[^1];
            decimal all = parJourMoyen.Average(x => x.Moyen);
            b.Info($"Jour le plus fort : {jourFort.Jour} ({Fmt.Da(moyenFort)} en moyenne) ; le plus calme : {jourCalme.Jour} ({Fmt.Da(parJourMoyen[^1].Moyen)}).");

            double? ecart = Fmt.Variation(all, moyenFort);
            if (ecart is { } e && e >= EcartJourFort)
            {
                b.Attention($"Le {jourFort.Jour} dépasse de {Fmt.Pct(e)} la journée moyenne : c'est le jour où l'attente au comptoir risque de faire partir des clients.")
                 .Recommander($"Renforcer l'équipe au comptoir le {jourFort.Jour} et placer réceptions de commandes, rangement et inventaires le {jourCalme.Jour}.");
            }
        }

        // ---------- Conventions et type de vente ----------
        decimal conventions = jours.Sum(j => j.Conventions);
        decimal libres = jours.Sum(j => j.VentesLibres);
        decimal militaire = jours.Sum(j => j.Militaire);
        decimal facture = jours.Sum(j => j.CaFacture);
        decimal totalJours = jours.Sum(j => j.CaGlobal);
        // These percentages are taken from the daily rows' own total, not from totalCa. The shares
        // stay consistent with each other even when the two totals differ.
        if (totalJours > 0)
        {
            double partConv = Fmt.Part(conventions, totalJours);
            b.Donnee("Conventions (CHIFA)", $"{Fmt.Da(conventions)} ({Fmt.Pct(partConv)})")
             .Donnee("Ventes libres", $"{Fmt.Da(libres)} ({Fmt.Pct(Fmt.Part(libres, totalJours))})")
             .Donnee("CNAS", Fmt.Da(jours.Sum(j => j.Cnas)))
             .Donnee("CASNOS", Fmt.Da(jours.Sum(j => j.Casnos)))
             .Donnee("CA facturé", $"{Fmt.Da(facture)} ({Fmt.Pct(Fmt.Part(facture, totalJours))})");

            if (partConv >= PartConventionsForte)
            {
                b.Attention($"Les conventions (CHIFA) font {Fmt.Pct(partConv)} du chiffre d'affaire : la trésorerie dépend du paiement des bordereaux.")
                 .Recommander("Suivre les bordereaux et les rejets dans « Statistiques CHIFA » : chaque facture rejetée ou payée en retard pèse directement sur la trésorerie.");
            }
            else if (conventions > 0)
            {
                b.Info($"Conventions (CHIFA) : {Fmt.Pct(partConv)} du CA ; ventes libres : {Fmt.Pct(Fmt.Part(libres, totalJours))}.");
            }

            if (nbJours >= JoursMinRythme && conventions > 0)
            {
                // Le jour le plus « CHIFA » n'est notable que s'il est nettement plus conventionné que la moyenne.
                var jLibre = jours.Where(j => j.CaGlobal > 0)
                    .OrderByDescending(j => Fmt.Part(j.Conventions, j.CaGlobal)).FirstOrDefault();
                // A day is reported only if its convention share beats the period share by
                // PartAutresConventions points. With 40% overall, a day needs at least 50%.
                if (jLibre is not null && Fmt.Part(jLibre.Conventions, jLibre.CaGlobal) >= partConv + PartAutresConventions)
                {
                    b.Info($"Le {jLibre.Jour} est le jour le plus « CHIFA » : {Fmt.Pct(Fmt.Part(jLibre.Conventions, jLibre.CaGlobal))} de ses ventes passent en tiers payant.");
                }
            }

            // The Militaire amount is measured against conventions, not against the whole
            // turnover, and is worded as the "Autres" share of CHIFA sales.
            if (conventions > 0 && Fmt.Part(militaire, conventions) >= PartAutresConventions)
            {
                b.Attention($"{Fmt.Pct(Fmt.Part(militaire, conventions))} des ventes CHIFA ({Fmt.Da(militaire)}) sont classées « Autres » : ni CNAS ni CASNOS.")
                 .Recommander("Vérifier le centre payeur renseigné sur les fiches des assurés concernés : sans lui, l'organisme de la vente reste indéterminé.");
            }
        }

        // ---------- Heures de pointe ----------
        var hActives = heures.Where(h => h.CA > 0).ToList();
        decimal tHeures = hActives.Sum(h => h.CA);
        if (hActives.Count >= 3 && tHeures > 0)
        {
            foreach (var h in hActives.OrderBy(x => x.Heure))
            {
                b.Donnee($"CA {h.Tranche}", $"{Fmt.Da(h.CA)} ({Fmt.Pct(Fmt.Part(h.CA, tHeures))})");
            }

            var pointe = hActives.OrderByDescending(h => h.CA).First();
            var top3 = hActives.OrderByDescending(h => h.CA).Take(3).ToList();
            // The hourly shares are taken from the hours' own total, which can differ from the
            // period turnover.
            double partTop3 = Fmt.Part(top3.Sum(h => h.CA), tHeures);
            b.Info($"Heures les plus chargées : {Fmt.Liste(top3.Select(h => h.Tranche))}, soit {Fmt.Pct(partTop3)} du CA.");

            if (nbJours >= JoursMinRythme && Fmt.Part(pointe.CA, tHeures) >= PartHeurePointe)
            {
                // Hours under 1% of the hourly turnover are ignored. This keeps an almost empty
                // opening or closing hour from being proposed as the quiet slot. If that leaves
                // only the peak hour, the recommendation ends without a quiet slot.
                var creuse = hActives.Where(h => Fmt.Part(h.CA, tHeures) >= 1).OrderBy(h => h.CA).FirstOrDefault();
                b.Attention($"Heure de pointe : {pointe.Tranche} concentre {Fmt.Pct(Fmt.Part(pointe.CA, tHeures))} du CA.")
                 .Recommander($"Avoir le maximum de personnel au comptoir de {pointe.Tranche}"
                     + (creuse is not null && creuse.Heure != pointe.Heure
                        ? $" et réserver la tranche {creuse.Tranche} aux tâches de fond (réception des commandes, rangement)."
                        : "."));
            }
        }

        // ---------- Fournisseurs ----------
        AjouterFournisseurs(b, fournisseurs, ca, nbJours);

        // This note checks the raw month rows, including months with no turnover, against the
        // caller's today rather than the period.
        if (mois.Any(m => m.Annee == aujourdhui.Year && m.MoisNum == aujourdhui.Month))
        {
            b.Info("Le mois en cours est partiel : il n'entre pas dans les comparaisons entre mois.");
        }
        return b.Construire();

        // Le mois est-il entièrement inclus dans la période et clos (pas le mois en cours) ?
        // Seul un tel mois se compare aux autres.
        bool MoisEstComplet(MoisCaRow m)
        {
            // An out-of-range month number would make the DateTime constructor throw, so such a
            // row is treated as partial instead.
            if (m.MoisNum is < 1 or > 12)
            {
                return false;
            }
            var debut = new DateTime(m.Annee, m.MoisNum, 1);
            var fin = debut.AddMonths(1).AddDays(-1);
            // A month is comparable only if the whole month lies inside the period and its last
            // day is before today. A period starting on the 5th makes that month partial, and so
            // does the month in progress.
            return du <= debut && au >= fin && fin < aujourdhui.Date;
        }
    }

    private static void AjouterFournisseurs(
        SyntheseBuilder b, IReadOnlyList<FournisseurCaRow> fournisseurs, decimal ca, int nbJours)
    {
        // Suppliers with a blank name are merged under a single dash label, so their rows are
        // added together.
        var par = fournisseurs
            .GroupBy(f => string.IsNullOrWhiteSpace(f.Fournisseur) ? "—" : f.Fournisseur)
            .Select(g => (Nom: g.Key,
                          Achats: g.Sum(x => x.Total),
                          Vendu: g.Sum(x => x.Vendu)))
            .ToList();

        // Sold amounts are listed from all rows, before suppliers with zero purchases are filtered
        // out.
        decimal totalVendu = par.Sum(x => x.Vendu);
        if (totalVendu > 0)
        {
            foreach (var f in par.Where(x => x.Vendu > 0).OrderByDescending(x => x.Vendu).Take(5))
            {
                b.Donnee($"Vendu {f.Nom}", $"{Fmt.Da(f.Vendu)} ({Fmt.Pct(Fmt.Part(f.Vendu, totalVendu))})");
            }
        }

        // Zero-purchase suppliers are dropped but negative totals are kept, so the sum nets them
        // out. When the net is zero or below, nothing more is said.
        par = par.Where(x => x.Achats != 0).OrderByDescending(x => x.Achats).ToList();
        decimal achats = par.Sum(x => x.Achats);
        if (achats <= 0)
        {
            return;
        }

        b.Donnee("Achats de la période", Fmt.Da(achats));
        foreach (var f in par.Take(5))
        {
            b.Donnee($"Achats {f.Nom}", $"{Fmt.Da(f.Achats)} ({Fmt.Pct(Fmt.Part(f.Achats, achats))})");
        }

        // This cannot be empty here: a positive net purchase total implies at least one remaining
        // supplier.
        var top = par[0];
        double partTop = Fmt.Part(top.Achats, achats);
        // Concentration is meaningful only with a second supplier to compare against. A single
        // supplier would always be 100%.
        if (par.Count >= 2 && partTop >= PartFournisseurForte)
        {
            b.Attention($"{top.Nom} concentre {Fmt.Pct(partTop)} des achats de la période.")
             .Recommander($"Mettre en concurrence {top.Nom} avec un second grossiste sur les produits les plus vendus : remises et unités gratuites se négocient mieux à deux.");
        }
        else if (par.Count >= 2)
        {
            b.Info($"Principaux fournisseurs : {Fmt.Liste(par.Take(3).Select(f => $"{f.Nom} ({Fmt.Pct(Fmt.Part(f.Achats, achats))})"))}.");
        }

        // Les achats dépassent le CA sur la période : la pharmacie grossit son stock plus vite qu'elle ne le vend.
        if (ca > 0 && nbJours >= JoursMinAchats && achats > ca)
        {
            b.Attention($"Les achats ({Fmt.Da(achats)}) dépassent le chiffre d'affaire ({Fmt.Da(ca)}) : le stock grossit sur la période.")
             .Recommander("Contrôler la valeur et l'ancienneté du stock dans « Valeur de stock » et « Stock & Péremption » avant les prochaines commandes.");
        }
    }

    /// <summary>Nombre d'occurrences d'un jour de la semaine (1 = lundi … 7 = dimanche) entre deux dates.</summary>
    private static int Occurrences(DateTime du, DateTime au, int jourSemaine)
    {
        int n = 0;
        // Both bounds are included, matching nbJours. The loop takes one step per day of the
        // period.
        for (var d = du; d <= au; d = d.AddDays(1))
        {
            // DayOfWeek numbers Sunday as 0, so it is moved to 7 to match the 1 = Monday … 7 =
            // Sunday convention of the rows.
            int js = d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek;
            if (js == jourSemaine)
            {
                n++;
            }
        }
        return n;
    }

    /// <summary>
    /// The French article is elided before a vowel, so "Doliprane" gives "de Doliprane" and
    /// "Amoxil" gives "d'Amoxil". An empty or null word gives "de " followed by nothing.
    /// </summary>
    private static string De(string mot) =>
        !string.IsNullOrEmpty(mot) && "AEIOUYÉÈÊÂÎÔÛaeiouyéèêâîôû".IndexOf(mot[0]) >= 0
            ? $"d'{mot}"
            : $"de {mot}";
}
