/*
 * Turns a cube query result (cells, row and column labels, a time series, breakdowns and overall
 * totals) into a list of findings built through a SyntheseBuilder. Construire is the single entry
 * point: it first records the key figures, then runs the checks in turn: margin level,
 * negative-margin cells, concentration per axis, weight of the top three cells, series peak and
 * drop, per-item moves between periods, no-supplier share and channel share. Values shared by
 * every check, such as the absolute total, whether the measure is monetary, whether the last
 * period is still running and the formatting closure, are computed once there and passed to the
 * private helpers. Concentration relies on Totaux returning items already sorted by descending
 * absolute value.
 */
using DalvoNo.Modules.Statistiques.Query;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.Analyse;

/// <summary>Analyse une synthèse LOCALE (« CA » / Statistiques) : top d'un axe, concentration,
/// décrochages d'un poste d'une période à la suivante, tendance de la série, canaux dominants.</summary>
public static partial class AnalyseSynthese
{
    /// <summary>Poste (ligne, colonne ou période) dont la part déclenche un avertissement.</summary>
    public const double PartDominante = 50;

    /// <summary>Part des 3 plus grosses cases au-delà de laquelle elles résument l'essentiel.</summary>
    public const double PartTroisCases = 60;

    /// <summary>Variation (en %) entre deux périodes à partir de laquelle on signale un décrochage.</summary>
    public const double VariationSignificative = 20;

    /// <summary>Part minimale d'un poste pour signaler son décrochage (évite le bruit sur les
    /// très petites lignes).</summary>
    public const double PoidsMinimalVariation = 5;

    /// <summary>Marge brute sur CA en deçà de laquelle on signale une marge faible (%).</summary>
    public const double MargeSurCaFaible = 10;

    /// <summary>Part des ventes sans fournisseur (inventaire, échanges) au-delà de laquelle on
    /// le signale : leur coût d'achat n'est alors pas rapprochable d'une facture.</summary>
    public const double PartSansFournisseur = 20;

    /// <summary>Construit la synthèse du tableau : données clés, marge, concentration,
    /// tendance de la série et décrochages.</summary>
    public static SyntheseResultat Construire(CubeResultat res,
                                              MesureCube mesure, string mesureLibelle,
                                              DimensionCube axeLigne, DimensionCube axeColonne,
                                              Granularite granularite,
                                              DateTime du, DateTime au, DateTime aujourdhui)
    {
        var b = new SyntheseBuilder();
        // A null result, or one with no cells and a zero total, yields a single info message; a
        // result with no cells but a non-zero total still goes through every section.
        if (res == null || (res.Cellules.Count == 0 && res.Total == 0m))
        {
            b.Info("Aucune vente ne correspond à ces filtres sur la période.");
            return b.Construire();
        }

        // A blank label falls back to the turnover label, which then also prefixes the series
        // messages.
        mesureLibelle = string.IsNullOrWhiteSpace(mesureLibelle) ? "Chiffre d'affaires" : mesureLibelle;
        // Every measure except unit counts, line counts and BoitesUg is treated as money, which
        // makes Aff choose Fmt.Da over Fmt.N.
        bool monetaire = mesure != MesureCube.Unites && mesure != MesureCube.NbLignes
                         && mesure != MesureCube.BoitesUg;
        bool isMarge = mesure == MesureCube.Benefice || mesure == MesureCube.BeneficeTotal;
        // Only the dates are compared, so the time of day is ignored; an end date of today or
        // later marks the last series point and the last period column as partial.
        bool periodeEnCours = au.Date >= aujourdhui.Date;
        // Absolute values keep positive and negative cells from cancelling: cells of 100 and -40
        // give 140, not 60. This figure is the denominator of every share computed below.
        decimal totalAbs = res.Cellules.Sum(c => Math.Abs(c.Valeur));

        string Aff(decimal x) => monetaire ? Fmt.Da(x) : Fmt.N(x);

        // ---------- synthèse des axes -------------------------------------
        var lignes = Totaux(res.Lignes, res.Cellules, c => c.Ligne);
        // The same cells are regrouped by column label; Concentration skips this list when the
        // column axis equals the row axis.
        var colonnes = Totaux(res.Colonnes, res.Cellules, c => c.Colonne);

        b.Donnee("Période", $"{du:dd/MM/yyyy} – {au:dd/MM/yyyy}")
         .Donnee("Mesure", mesureLibelle)
         .Donnee("Axes du tableau", LibellesDimensions.NomAxe(axeLigne) + " × " + LibellesDimensions.NomAxe(axeColonne))
         .Donnee("Total de la mesure", Aff(res.Total))
         .Donnee("CA", Fmt.Da(res.TotalCA))
         .Donnee("Bénéfice (marge)", Fmt.Da(res.TotalMarge))
         .Donnee("Marge / CA", Fmt.Pct(Fmt.Part(res.TotalMarge, res.TotalCA)))
         .Donnee("Majoration", Fmt.Da(res.TotalMajoration))
         .Donnee("Forfait d'acte (FAE)", Fmt.Da(res.TotalFae))
         .Donnee("Lignes de vente", Fmt.N(res.TotalNbLignes));

        // Because Totaux sorts by descending absolute value, these are the eight heaviest rows,
        // not the first eight labels.
        foreach (var l in lignes.Take(8))
            b.Donnee(LibellesDimensions.NomAxe(axeLigne) + " « " + l.Nom + " »", Aff(l.Valeur));
        // Only the twelve most recent series points are listed, including a partial last one.
        foreach (var p in res.Serie.Points.TakeLast(12))
            b.Donnee("Période " + p.Label, Aff(p.Valeur));
        foreach (var v in res.Ventilations)
        {
            // Shares use the absolute sum of all items of the breakdown, but only the first three
            // items in their given order are shown; they are not re-sorted here.
            decimal somme = v.Postes.Sum(x => Math.Abs(x.Montant));
            b.Donnee("Par " + v.Libelle.ToLowerInvariant(),
                string.Join(", ", v.Postes.Take(3).Select(x =>
                    x.Nom + " " + Fmt.Pct(Fmt.Part(Math.Abs(x.Montant), somme)))));
        }

        // ---------- marge ---------------------------------------------------
        if (res.TotalCA > 0m)
        {
            // Computed only when turnover is positive, so the ratio never divides by zero or a
            // negative base.
            double part = Fmt.Part(res.TotalMarge, res.TotalCA);
            // The three branches are exclusive: a negative profit raises an alert, a ratio under
            // MargeSurCaFaible raises a warning, and anything else is reported as information.
            if (res.TotalMarge < 0m)
            {
                b.Alerte($"Sur ce périmètre, les ventes rapportent moins qu'elles ne coûtent : bénéfice de "
                         + $"{Fmt.Da(res.TotalMarge)} pour {Fmt.Da(res.TotalCA)} de CA.")
                 .Recommander("Contrôler les prix d'achat saisis sur les lots vendus et les remises "
                              + "accordées en caisse : un bénéfice négatif vient le plus souvent d'un coût "
                              + "mal saisi.", true);
            }
            else if (part < MargeSurCaFaible)
            {
                b.Attention($"Marge faible sur ce périmètre : {Fmt.Pct(part)} du CA ({Fmt.Da(res.TotalMarge)}).")
                 .Recommander("Chercher les produits vendus à faible marge dans « CA détaillé » et "
                              + "vérifier leurs prix de vente et remises.", false);
            }
            else
            {
                b.Info($"Marge de {Fmt.Pct(part)} du CA sur ce périmètre "
                       + $"({Fmt.Da(res.TotalMarge)} de bénéfice).");
            }
        }

        // ---------- bénéfice négatif -----------------------------------------
        if (isMarge)
        {
            // Sorting ascending puts the most negative cell first, so the worst crossings come
            // first in the list passed to Fmt.Liste with 4.
            var neg = res.Cellules.Where(c => c.Valeur < 0m).OrderBy(c => c.Valeur).ToList();
            // This runs only when overall profit is not negative, so it does not repeat the
            // overall negative-profit alert raised above.
            if (neg.Count > 0 && res.TotalMarge >= 0m)
            {
                b.Alerte("Bénéfice négatif sur "
                         + Fmt.Liste(neg.Select(c => Case(c, axeColonne) + " (" + Fmt.Da(c.Valeur) + ")"), 4) + ".")
                 .Recommander("Examiner les ventes de ces croisements dans « CA détaillé » : prix d'achat "
                              + "trop élevé, remise exceptionnelle ou lot saisi sans remise.", true);
            }
        }

        // ---------- concentration par axe -----------------------------------
        Concentration(b, axeLigne, lignes, totalAbs, Aff);
        // When both axes are the same dimension, the second call would only repeat the first
        // message, so it is skipped.
        if (axeColonne != axeLigne)
            Concentration(b, axeColonne, colonnes, totalAbs, Aff);

        // ---------- poids des plus grosses cases ----------------------------
        if (axeLigne != DimensionCube.Aucune && axeColonne != DimensionCube.Aucune
            && res.Cellules.Count >= 6 && totalAbs > 0m)
        {
            // Requires both axes and at least six cells. For example, on an absolute total of
            // 1000, top cells of 300, 200 and 150 make 65%, which reaches PartTroisCases.
            var top3 = res.Cellules.OrderByDescending(c => Math.Abs(c.Valeur)).Take(3).ToList();
            double part = Fmt.Part(top3.Sum(c => Math.Abs(c.Valeur)), totalAbs);
            if (part >= PartTroisCases)
                b.Info($"Les 3 plus grosses cases ({Fmt.Liste(top3.Select(c => Case(c, axeColonne)), 5)}) font "
                       + $"{Fmt.Pct(part)} du total : le reste du tableau pèse peu.");
        }

        // ---------- série : pic, creux, décrochage en cours -----------------
        var points = res.Serie.Points;
        // A running last period is dropped so that partial figures never become the peak, the
        // trough or the reference for the drop check.
        var acheves = periodeEnCours && points.Count > 0
            ? points.Take(points.Count - 1).ToList() : points.ToList();

        // Peak and trough are reported only with at least three completed points; on ties, the
        // first point in series order wins.
        if (acheves.Count >= 3)
        {
            var max = acheves.OrderByDescending(p => p.Valeur).First();
            var min = acheves.OrderBy(p => p.Valeur).First();
            b.Info($"Période la plus forte : {max.Label} ({Aff(max.Valeur)}) ; la plus faible : "
                   + $"{min.Label} ({Aff(min.Valeur)}).");

            // Décrochage : la dernière période terminée vs la moyenne des précédentes.
            if (granularite != Granularite.Total && acheves.Count >= 4)
            {
                // With granularity Total, or with fewer than four completed points, the drop check
                // is not run.
                var dernier = acheves[acheves.Count - 1];
                // The reference is the mean of all earlier completed points: with 100, 120 and 80
                // the mean is 100, and a last value of 75 is flagged as a drop.
                decimal moyPrec = acheves.Take(acheves.Count - 1).Average(p => p.Valeur);
                // A zero or negative mean gives no meaningful base, so neither a drop nor a rise
                // is reported.
                if (moyPrec > 0m)
                {
                    // A null variation matches neither pattern, so nothing is reported.
                    double? var = Fmt.Variation(moyPrec, dernier.Valeur);
                    if (var is { } v && v <= -VariationSignificative)
                    {
                        b.Attention($"{mesureLibelle} : {dernier.Label} est {Fmt.Pct(-v)} sous la moyenne "
                                    + $"des périodes précédentes ({Aff(dernier.Valeur)} contre {Aff(moyPrec)}).")
                         .Recommander("Comparer cette période à la même période de l'an dernier dans "
                                      + "« Comparaison mensuelle » pour distinguer un effet saisonnier "
                                      + "d'une vraie baisse.", false);
                    }
                    else if (var is { } v2 && v2 >= VariationSignificative)
                    {
                        // Rises of at least VariationSignificative get a positive message with no
                        // recommendation.
                        b.Positif($"{mesureLibelle} : {dernier.Label} dépasse de {Fmt.Pct(v2)} la moyenne "
                                  + $"des périodes précédentes ({Aff(dernier.Valeur)}).");
                    }
                }
            }
        }

        // ---------- décrochage poste par poste d'une période à l'autre ------
        if (granularite != Granularite.Total)
            VariationsParPoste(b, res, axeLigne, axeColonne, periodeEnCours, totalAbs, Aff);

        // ---------- ventes sans fournisseur (calculées depuis les ventilations déjà chargées)
        var vFour = res.Ventilations.FirstOrDefault(v => v.Dimension == "Fournisseur");
        // The breakdown is found by its literal dimension name, and the item by the literal name
        // "Sans fournisseur"; if either is absent, nothing is said.
        if (vFour != null)
        {
            decimal somme = vFour.Postes.Sum(x => Math.Abs(x.Montant));
            var sans = vFour.Postes.FirstOrDefault(x => x.Nom == "Sans fournisseur");
            if (sans != null && Fmt.Part(Math.Abs(sans.Montant), somme) >= PartSansFournisseur)
                b.Info($"{Fmt.Pct(Fmt.Part(Math.Abs(sans.Montant), somme))} du total vient de lots sans fournisseur "
                       + "(inventaire, échanges) : leur coût d'achat mérite d'être vérifié.");
        }

        // ---------- canaux dominants (s'ils sont lus dans une ventilation) --
        var vCanal = res.Ventilations.FirstOrDefault(v => v.Dimension == "Canal");
        // When Canal is one of the table axes, Concentration already reports its distribution, so
        // this message is skipped.
        if (vCanal != null && axeLigne != DimensionCube.Canal && axeColonne != DimensionCube.Canal)
        {
            decimal somme = vCanal.Postes.Sum(x => Math.Abs(x.Montant));
            // The item is matched against the display label that LibellesDimensions.Canal gives
            // for "Chifa", not against the raw code.
            var chifa = vCanal.Postes.FirstOrDefault(x => x.Nom == LibellesDimensions.Canal("Chifa"));
            if (chifa != null && somme > 0m)
            {
                // The share is taken against the absolute sum of all channel items; the somme > 0
                // guard avoids a zero base.
                double p = Fmt.Part(Math.Abs(chifa.Montant), somme);
                b.Info("Le CHIFA représente " + Fmt.Pct(p) + " du total sur ce périmètre.");
            }
        }

        // ---------- période en cours ----------------------------------------
        if (periodeEnCours && points.Count > 0)
            b.Info(points[points.Count - 1].Label + " est en cours : ses chiffres sont partiels et "
                   + "ne sont pas comparés aux autres périodes.");

        // Every message goes through the same builder, including the early info on an empty
        // result.
        return b.Construire();
    }

    /// <summary>Libellé d'une case du tableau.</summary>
    private static string Case(CelluleCube c, DimensionCube axeColonne)
        => axeColonne == DimensionCube.Aucune ? c.Ligne
                                              : c.Ligne + " · " + c.Colonne;

    /// <summary>Ligne ou colonne qui pèse l'essentiel d'un axe.</summary>
    private static void Concentration(SyntheseBuilder b, DimensionCube axe,
                                      List<Poste> postes, decimal totalAbs, Func<decimal, string> v)
    {
        // Time axes are handled by the series checks. Missing axes, a single item and a zero
        // absolute total give no concentration message.
        if (axe == DimensionCube.Temps || axe == DimensionCube.Aucune || postes.Count < 2
            || totalAbs <= 0m) return;
        // The first item is the heaviest, because Totaux sorts by descending absolute value.
        var t = postes[0];
        double part = Fmt.Part(Math.Abs(t.Valeur), totalAbs);
        string axeLibelle = LibellesDimensions.NomAxe(axe).ToLowerInvariant();

        // Dominance needs at least three items; with exactly two, even a 90% item falls through to
        // the leading-items list.
        if (postes.Count >= 3 && part >= PartDominante)
        {
            b.Info($"Par {axeLibelle}, « {t.Nom} » pèse à lui seul {Fmt.Pct(part)} du total "
                   + $"({v(t.Valeur)}).");
            // The dependency recommendation applies to a real supplier only, not to the
            // no-supplier group.
            if (axe == DimensionCube.Fournisseur && t.Nom != "Sans fournisseur")
                b.Recommander("Les ventes dépendent fortement de " + t.Nom + " : comparer ses conditions "
                              + "à celles d'un second fournisseur dans « Répartition des achats ».", false);
        }
        else
        {
            // Lists up to three leading items with their share of the absolute total.
            b.Info($"Par {axeLibelle}, en tête : "
                   + $"{Fmt.Liste(postes.Take(3).Select(p => p.Nom + " (" + Fmt.Pct(Fmt.Part(Math.Abs(p.Valeur), totalAbs)) + ")"), 5)}.");
        }
    }

    /// <summary>Poste le plus en recul / le plus en hausse entre les deux dernières périodes
    /// terminées, pour chaque poste de l'axe porteur d'un poids suffisant.</summary>
    private static void VariationsParPoste(SyntheseBuilder b, CubeResultat res,
                                           DimensionCube axeLigne, DimensionCube axeColonne,
                                           bool dernierePartielle, decimal totalAbs, Func<decimal, string> v)
    {
        bool tempsEnLigne = axeLigne == DimensionCube.Temps;
        bool tempsEnColonne = axeColonne == DimensionCube.Temps;
        // Exactly one axis must be time: with none there are no periods, and with both there is no
        // item axis to compare.
        if (tempsEnLigne == tempsEnColonne || totalAbs <= 0m) return;
        var axe = tempsEnLigne ? axeColonne : axeLigne;
        // Time crossed with no second axis leaves no items to compare.
        if (axe == DimensionCube.Aucune) return;

        var periodes = tempsEnLigne ? res.Lignes : res.Colonnes;
        var postes = tempsEnLigne ? res.Colonnes : res.Lignes;
        // A partial last period is dropped so the comparison uses the two last completed periods.
        var achevees = dernierePartielle && periodes.Count > 0
            ? periodes.Take(periodes.Count - 1).ToList() : periodes.ToList();
        if (achevees.Count < 2) return;

        string p1 = achevees[achevees.Count - 2], p2 = achevees[achevees.Count - 1];
        // Cells are keyed by (period, item) whichever axis carries time; ToDictionary throws if
        // the same pair appears twice.
        var index = res.Cellules.ToDictionary(c => tempsEnLigne
                                                    ? (c.Ligne, c.Colonne) : (c.Colonne, c.Ligne),
                                              c => c.Valeur);
        // A missing crossing counts as zero, so an item absent from the later period shows a full
        // drop.
        decimal Val(string periode, string poste)
            => index.TryGetValue((periode, poste), out var x) ? x : 0m;

        // An item is kept if the absolute value of its signed total over all periods is at least
        // PoidsMinimalVariation percent of totalAbs, and if its value in the earlier period is
        // positive. For example, a = 200 and b = 150 gives a variation of -25.
        var mouvements = postes
            .Where(p => Fmt.Part(Math.Abs(res.Cellules.Where(c => (tempsEnLigne ? c.Colonne : c.Ligne) == p)
                .Sum(c => c.Valeur)), totalAbs) >= PoidsMinimalVariation)
            .Select(p => (nom: p, a: Val(p1, p), b: Val(p2, p)))
            .Where(m => m.a > 0m)
            .Select(m => (m.nom, m.a, m.b, var: Fmt.Variation(m.a, m.b) ?? 0))
            .ToList();
        // If no item passes both filters, nothing is reported.
        if (mouvements.Count == 0) return;

        string axeLibelle = LibellesDimensions.NomAxe(axe).ToLowerInvariant();
        // The item with the lowest variation is reported only if it fell by at least
        // VariationSignificative.
        var recul = mouvements.OrderBy(m => m.var).First();
        if (recul.var <= -VariationSignificative)
            b.Attention($"Plus fort recul par {axeLibelle} entre {p1} et {p2} : « {recul.nom} » "
                        + $"({v(recul.a)} → {v(recul.b)}, {Fmt.Evolution(recul.var)}).")
             .Recommander("Rechercher la cause du recul de « " + recul.nom + " » : rupture de stock, "
                          + "changement de prix ou de fournisseur, ou simple effet saisonnier.", false);
        // The item with the highest variation is reported separately, so one table can yield both
        // a drop and a rise.
        var hausse = mouvements.OrderByDescending(m => m.var).First();
        if (hausse.var >= VariationSignificative)
            b.Info($"Plus forte hausse par {axeLibelle} entre {p1} et {p2} : « {hausse.nom} » "
                   + $"({v(hausse.a)} → {v(hausse.b)}, {Fmt.Evolution(hausse.var)}).");
    }

    /// <summary>
    /// An axis label with the signed sum of its cells, used for ranking and shares.
    /// </summary>
    private sealed record Poste(string Nom, decimal Valeur);

    /// <summary>
    /// Sums the cells of each label in axis order, giving 0 to a label with no cells, then sorts by
    /// descending absolute value so large negative totals also rank high.
    /// </summary>
    private static List<Poste> Totaux(List<string> axe, List<CelluleCube> cellules, Func<CelluleCube, string> cle)
        => axe.Select(n => new Poste(n, cellules.Where(c => cle(c) == n).Sum(c => c.Valeur)))
              .OrderByDescending(p => Math.Abs(p.Valeur)).ToList();
}
