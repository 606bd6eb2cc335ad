/*
 * Turns five already-loaded team datasets into one readable summary of figures, info, attention,
 * alert and positive messages, with recommendations attached. Construire replaces null inputs with
 * empty lists. It stops with a single message when team revenue is not positive. Otherwise it runs
 * these sections in a fixed order on one shared builder: context figures, unattributed sales,
 * concentration, parapharmacy, mixed sales, hours, margins, expiry. The constants below gate each
 * message, and counts under VentesMinimum suppress per-employee or team ranking. Margin checks run
 * only when the caller passes margesVisibles.
 */
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.EmployesProfond;

/// <summary>Synthèse de lecture de l'équipe, construite depuis les 5 jeux de données déjà chargés.</summary>
public static class EmployesProfondSynthese
{
    /// <summary>
    /// Compared by exact string equality with employee names to find revenue tied to nobody; that
    /// row is left out of the per-employee rankings and of the mixed-sales spread.
    /// </summary>
    public const string NonAttribue = "Admin / non attribué";

    // Seuils de signalement.
    public const double PartNonAttribueeAttention = 20;
    /// <summary>
    /// Concentration is flagged only when the top earner's share of attributed revenue reaches this
    /// value and at least three employees have revenue.
    /// </summary>
    public const double PartConcentrationForte = 60;
    /// <summary>
    /// Team mixed-sales rates below this get an attention message, rates at or above CrossSellBon
    /// get a positive one, and anything between gets plain info.
    /// </summary>
    public const double CrossSellFaible = 5;
    public const double CrossSellBon = 15;
    public const int VentesMinimum = 50;     // pas de classement sur un échantillon trop petit
    /// <summary>
    /// Used twice in the margin section: as the minimum revenue share for an employee to be
    /// checked, and as the gap below the team rate that counts as low.
    /// </summary>
    public const double EcartMargePoints = 10;

    public static SyntheseResultat Construire(
        IReadOnlyList<MatriceEmploye> matrice,
        IReadOnlyList<HeureStat> horaire,
        IReadOnlyList<CrossSellEmploye> crossSell,
        IReadOnlyList<EmployeBarre> benefice,
        IReadOnlyList<ProchePeremptionEmploye> prochePeremption,
        bool margesVisibles)
    {
        // Every section writes to this single builder, and both exit paths return what it builds.
        var s = new SyntheseBuilder();
        // Null lists become empty, so the sums, Where and Take calls below need no null checks.
        matrice ??= Array.Empty<MatriceEmploye>();
        horaire ??= Array.Empty<HeureStat>();
        crossSell ??= Array.Empty<CrossSellEmploye>();
        benefice ??= Array.Empty<EmployeBarre>();
        prochePeremption ??= Array.Empty<ProchePeremptionEmploye>();

        var caEquipe = matrice.Sum(m => m.CaTotal);
        // With no positive revenue, only one info message is produced, even if the hourly, margin
        // or expiry data are not empty.
        if (caEquipe <= 0)
        {
            s.Info("Aucune vente enregistrée sur la période.");
            return s.Construire();
        }

        var paraEquipe = matrice.Sum(m => m.CaParapharmacie);
        var nbVentes = crossSell.Sum(c => c.NbVentes);
        var nbMixtes = crossSell.Sum(c => c.NbMixtes);
        // Percentage of sales that mix medicine and parapharmacy, e.g. 12 mixed out of 200 sales
        // gives 6, which lands between CrossSellFaible and CrossSellBon.
        var crossSellEquipe = nbVentes > 0 ? (double)nbMixtes / nbVentes * 100d : 0d;

        // ----- Point de contexte -----
        s.Donnee("CA de l'équipe", Fmt.Da(caEquipe))
         .Donnee("Part parapharmacie", Fmt.Pct(Fmt.Part(paraEquipe, caEquipe)))
         .Donnee("Ventes", Fmt.N(nbVentes))
         .Donnee("Taux de ventes mixtes (médicament + parapharmacie)", Fmt.Pct(crossSellEquipe));

        // No sorting happens here: the first six rows are taken in the order the caller supplied
        // them.
        foreach (var m in matrice.Take(6))
        {
            s.Donnee("CA " + m.Employe, $"{Fmt.Da(m.CaTotal)} ({Fmt.Pct(Fmt.Part(m.CaTotal, caEquipe))}), dont parapharmacie {Fmt.Pct(m.PartParapharmacie)}");
        }
        // Employees under VentesMinimum sales get no mixed-sales line, so their rate is not shown
        // on a small sample.
        foreach (var c in crossSell.Where(c => c.NbVentes >= VentesMinimum).Take(6))
        {
            s.Donnee("Ventes mixtes " + c.Employe, $"{Fmt.Pct(c.TauxCrossSell)} ({Fmt.N(c.NbMixtes)} sur {Fmt.N(c.NbVentes)})");
        }

        // ----- Vente non attribuée -----
        var nonAttribue = matrice.FirstOrDefault(m => m.Employe == NonAttribue);
        // The share stays 0 when no unattributed row exists, so the attention branch below is
        // entered only when the row was found.
        var partNA = nonAttribue != null ? Fmt.Part(nonAttribue.CaTotal, caEquipe) : 0;
        if (partNA >= PartNonAttribueeAttention)
        {
            s.Attention($"{Fmt.Pct(partNA)} du CA ({Fmt.Da(nonAttribue!.CaTotal)}) n'est rattaché à aucun employé : la répartition ci-dessous est incomplète.")
             .Recommander("Demander à chaque vendeur de s'identifier avec son code avant d'encaisser, pour que ses ventes lui soient attribuées.", prioritaire: false);
        }
        else if (partNA > 0)
        {
            s.Info($"{Fmt.Pct(partNA)} du CA n'est rattaché à aucun employé.");
        }

        // ----- Équité entre employés -----
        var individus = matrice.Where(m => m.Employe != NonAttribue && m.CaTotal > 0).OrderByDescending(m => m.CaTotal).ToList();
        // The concentration and parapharmacy checks both need at least two employees with positive
        // revenue, excluding the unattributed row.
        var caIndividus = individus.Sum(m => m.CaTotal);
        if (individus.Count >= 2 && caIndividus > 0)
        {
            var top = individus[0];
            var topPart = Fmt.Part(top.CaTotal, caIndividus);
            // With exactly two employees, the concentration warning never fires, even at a high
            // share; only the distribution info is written.
            if (individus.Count >= 3 && topPart >= PartConcentrationForte)
            {
                s.Info($"{top.Employe} porte {Fmt.Pct(topPart)} du CA attribué : l'activité du comptoir repose largement sur une seule personne.")
                 .Recommander("Prévoir un binôme formé pour les absences et les heures de pointe, afin que le comptoir ne dépende pas d'une seule personne.", prioritaire: false);
            }
            else
            {
                s.Info($"CA attribué réparti sur {Fmt.Pluriel(individus.Count, "employé")} ; la part la plus élevée est de {Fmt.Pct(topPart)} ({top.Employe}).");
            }
        }

        // ----- Parapharmacie : qui la porte -----
        if (paraEquipe > 0 && individus.Count >= 2)
        {
            // Ranks by the employee's own parapharmacy share, not by parapharmacy revenue, and
            // ignores employees who sold no parapharmacy.
            var plusEnParapharma = individus.Where(m => m.CaParapharmacie > 0).OrderByDescending(m => m.PartParapharmacie).FirstOrDefault();
            if (plusEnParapharma != null)
            {
                s.Info($"La parapharmacie fait {Fmt.Pct(Fmt.Part(paraEquipe, caEquipe))} du CA de l'équipe ; sa part la plus élevée est chez {plusEnParapharma.Employe} ({Fmt.Pct(plusEnParapharma.PartParapharmacie)} de son CA).");
            }
        }

        // ----- Ventes mixtes / conseil associé -----
        if (nbVentes >= VentesMinimum)
        {
            // Only reached when the team total reaches VentesMinimum sales, so the rate is not
            // judged on a tiny sample.
            if (crossSellEquipe < CrossSellFaible)
            {
                s.Attention($"Seulement {Fmt.Pct(crossSellEquipe)} des ventes associent un médicament et un produit de parapharmacie ({Fmt.N(nbMixtes)} sur {Fmt.N(nbVentes)}).")
                 .Recommander("Organiser un point d'équipe sur le conseil associé à l'ordonnance (hydratation, probiotiques après antibiotique, vitamines) et placer ces produits près du comptoir.", prioritaire: false);
            }
            else if (crossSellEquipe >= CrossSellBon)
            {
                s.Positif($"{Fmt.Pct(crossSellEquipe)} des ventes associent médicament et parapharmacie : le conseil associé est bien installé.");
            }
            else
            {
                s.Info($"{Fmt.Pct(crossSellEquipe)} des ventes associent médicament et parapharmacie.");
            }

            // Sorted descending, so First is the highest rate and Last the lowest; the spread
            // message fires when they differ by at least 5 points.
            var crossAvecVentes = crossSell.Where(c => c.NbVentes >= VentesMinimum && c.Employe != NonAttribue).OrderByDescending(c => c.TauxCrossSell).ToList();
            if (crossAvecVentes.Count >= 2)
            {
                var meilleur = crossAvecVentes.First();
                var plusFaible = crossAvecVentes.Last();
                if (meilleur.TauxCrossSell - plusFaible.TauxCrossSell >= 5)
                {
                    s.Info($"Le taux de ventes mixtes va de {Fmt.Pct(plusFaible.TauxCrossSell)} à {Fmt.Pct(meilleur.TauxCrossSell)} selon l'employé ({meilleur.Employe} en tête).")
                     .Recommander("Faire partager à l'équipe les pratiques de conseil de " + meilleur.Employe + " (produits proposés, moment où ils sont proposés).", prioritaire: false);
                }
            }
        }

        // ----- Horaires -----
        var heuresActives = horaire.Where(h => h.CA > 0).ToList();
        // Only hours with positive revenue count, and at least three are required to name three
        // peak slots.
        if (heuresActives.Count >= 3)
        {
            var caTotalH = heuresActives.Sum(h => h.CA);
            // The three highest-revenue hours are put back in clock order before they are listed.
            var topH = heuresActives.OrderByDescending(h => h.CA).Take(3).OrderBy(h => h.Heure).ToList();
            var partPointe = Fmt.Part(topH.Sum(h => h.CA), caTotalH);
            s.Info($"Heures de pointe : {Fmt.Liste(topH.Select(h => h.HeureStr), 5)} concentrent {Fmt.Pct(partPointe)} du CA.")
             .Recommander("Prévoir le plus de personnel au comptoir à " + Fmt.Liste(topH.Select(h => h.HeureStr), 5) + " et placer réception des commandes et rangement en dehors de ces créneaux.", prioritaire: false);
            // One data line is written per active hour, in the order the hourly list arrives.
            foreach (var h in heuresActives)
            {
                s.Donnee("Tranche " + h.HeureStr, "CA " + Fmt.Da(h.CA) + ", " + Fmt.Pluriel(h.NbVentes, "vente"));
            }
        }

        // ----- Marges -----
        if (margesVisibles && benefice.Count > 0)
        {
            // Any employee with a negative margin value produces a high-priority alert,
            // independent of the team-rate check below.
            var negatifs = benefice.Where(e => e.Valeur < 0).ToList();
            if (negatifs.Count > 0)
            {
                s.Alerte("Bénéfice négatif sur les ventes de " + Fmt.Liste(negatifs.Select(e => e.Employe + " (" + Fmt.Da(e.Valeur) + ")"), 5) + ".")
                 .Recommander("Contrôler les remises accordées en caisse et les prix modifiés sur ces ventes, ainsi que les prix d'achat saisis sur les lots vendus.", prioritaire: true);
            }

            var sommeValeur = benefice.Sum(e => e.Valeur);
            var caBenef = benefice.Sum(e => e.ValeurSecondaire);
            // The team rate is margin over revenue across all rows; it is skipped when either
            // total is not positive.
            if (caBenef > 0 && sommeValeur > 0)
            {
                var tauxEquipe = Fmt.Part(sommeValeur, caBenef);
                s.Donnee("Taux de marge équipe (marge / CA)", Fmt.Pct(tauxEquipe));
                // Example: with a team rate of 30, an employee holding at least 10 of revenue
                // share and a rate under 20 is listed; negative margins are excluded because they
                // were already alerted above.
                var tauxFaibles = benefice
                    .Where(e => e.Valeur >= 0
                                && Fmt.Part(e.ValeurSecondaire, caBenef) >= EcartMargePoints
                                && e.Taux < tauxEquipe - EcartMargePoints)
                    .ToList();
                if (tauxFaibles.Count > 0)
                {
                    s.Info($"Taux de marge nettement sous la moyenne de l'équipe ({Fmt.Pct(tauxEquipe)}) sur les ventes de {Fmt.Liste(tauxFaibles.Select(e => e.Employe + " (" + Fmt.Pct(e.Taux) + ")"), 5)} — souvent lié aux remises accordées ou à la part d'ordonnances CHIFA.")
                     .Recommander("Rappeler à l'équipe la politique de remises en caisse (qui peut en accorder, jusqu'à combien).", prioritaire: false);
                }
            }
        }

        // ----- Péremption -----
        if (prochePeremption.Count > 0)
        {
            var caTotalPP = prochePeremption.Sum(e => e.CaTotal);
            // Sale lines from all employees are pooled, so the count covers lines, not products;
            // Distinct removes repeated product names only for the listing.
            var perimes = prochePeremption.SelectMany(e => e.Produits).Where(p => p.EtaitPerime).ToList();
            s.Donnee("CA de lots proches péremption écoulés", Fmt.Da(caTotalPP));
            if (perimes.Count > 0)
            {
                s.Alerte(Fmt.Pluriel(perimes.Count, "ligne vendue", "lignes vendues") + " alors que le lot était déjà périmé : " + Fmt.Liste(perimes.Select(p => p.Produit).Distinct(), 4) + ".")
                 .Recommander("Retirer des rayons les lots périmés et contrôler les dates dans « Stock & Péremption » avant chaque mise en rayon.", prioritaire: true);
                s.Donnee("Lignes vendues périmées", Fmt.N(perimes.Count));
            }

            // Expired and non-expired lines are counted separately, so one dataset can produce
            // both an alert and a positive note.
            var nonPerimes = prochePeremption.SelectMany(e => e.Produits).Where(p => !p.EtaitPerime).ToList();
            var caNonPerime = nonPerimes.Sum(p => p.CA);
            if (caNonPerime > 0)
            {
                s.Positif(Fmt.Da(caNonPerime) + " de lots proches de la péremption ont été écoulés avant d'expirer (" + Fmt.Pluriel(nonPerimes.Count, "ligne") + ").");
            }
        }

        return s.Construire();
    }
}
