/*
 * Builds a French summary of a purchase cube by adding data lines, then warnings, recommendations,
 * positive notes and info lines to a SyntheseBuilder, and returns what it builds. After the data
 * lines, checks run in a fixed order: supplier concentration, share entered on delivery notes,
 * credit notes, financial discounts, discounts, and the strongest, weakest and latest periods. The
 * public constants are the thresholds, and shares from Fmt.Part are compared to them inclusively.
 * When the period ends today or later, the last series point counts as partial and is kept out of
 * every comparison.
 */
namespace DalvoNo.Modules.Statistiques.AnalyseAchats;

using DalvoNo.Modules.Statistiques.Query;
using DalvoNo.Modules.Statistiques.Synthese;

/// <summary>Synthèse en français d'un cube d'achats.</summary>
public static class AnalyseAchatsSynthese
{
    /// <summary>Part (en %) au-delà de laquelle un fournisseur est jugé « dominant ».</summary>
    public const double PartFournisseurDominant = 50;

    /// <summary>Part (en %) du net acheté signalée comme « portée par des BL ».</summary>
    public const double PartBlSignalee = 30;

    /// <summary>Part (en %) du net acheté signalée comme « portée par des avoirs ».</summary>
    public const double PartAvoirsSignalee = 5;

    /// <summary>Variation (en %) jugée significative pour un achat récent.</summary>
    public const double VariationSignificative = 20;

    /// <summary>Construit la synthèse des achats du périmètre courant.</summary>
    /// <param name="aujourdhui">Date de référence : la dernière période peut être en cours.</param>
    public static SyntheseResultat Construire(CubeAchatsResultat res, MesureAchat mesure, DimensionAchat axeLigne,
        DimensionAchat axeColonne, Granularite granularite, DateTime du, DateTime au, DateTime aujourdhui)
    {
        var b = new SyntheseBuilder();
        // A null result, or one with no cells and a zero total and net, gets a single info line,
        // and no check runs. Cells can be empty while totals are nonzero, and the summary still
        // continues.
        if (res is null || (res.Cellules.Count == 0 && res.Total == 0m && res.TotalNet == 0m))
        {
            b.Info("Aucun achat ne correspond à ces filtres sur la période.");
            return b.Construire();
        }

        var nomMesure = LibellesAchats.NomMesure(mesure);
        // Quantity and line-count measures print as plain numbers, and every other measure prints
        // as an amount through V.
        var monetaire = mesure != MesureAchat.Quantite && mesure != MesureAchat.NbLignes;
        string V(decimal x) => monetaire ? Fmt.Da(x) : Fmt.N(x);

        // La dernière période peut être en cours : ses chiffres ne sont pas comparables aux autres.
        var partielle = au.Date >= aujourdhui.Date;

        // Purchases on invoices plus purchases on delivery notes form the base for the
        // delivery-note and credit-note shares. This base is separate from TotalNet, which is
        // shown as net purchases.
        var net = res.NetFactures + res.NetBl;

        // --- Données : le mémo du tableau, dans l'ordre de lecture ---
        b.Donnee("Période", $"{du:dd/MM/yyyy} – {au:dd/MM/yyyy}")
         .Donnee("Mesure", nomMesure)
         .Donnee("Axes du tableau", LibellesAchats.NomAxe(axeLigne) + " × " + LibellesAchats.NomAxe(axeColonne))
         .Donnee("Total de la mesure", V(res.Total))
         .Donnee("Achats nets", Fmt.Da(res.TotalNet))
         .Donnee("Achats HT", Fmt.Da(res.TotalHt))
         .Donnee("TVA déductible", Fmt.Da(res.TotalTva))
         .Donnee("Remises obtenues", Fmt.Da(res.TotalRemise))
         .Donnee("Sur facture", Fmt.Da(res.NetFactures))
         .Donnee("Sur bon de livraison", Fmt.Da(res.NetBl))
         .Donnee("Avoirs", Fmt.Da(res.NetAvoirs))
         .Donnee("Remises financières", Fmt.Da(res.NetRemisesFinancieres))
         .Donnee("Lignes d'achat", Fmt.N(res.TotalNbLignes));
        // Only the last 12 series points get a data line: 18 monthly points give lines for the
        // last 12.
        foreach (var p in res.Serie.Points.TakeLast(12)) b.Donnee("Période " + p.Label, V(p.Valeur));
        foreach (var v in res.Ventilations)
        {
            // Shares divide by absolute amounts, so a negative item counts by its size. Only the
            // first three items, in their given order, are listed.
            var somme = v.Postes.Sum(x => Math.Abs(x.Montant));
            b.Donnee("Par " + v.Libelle.ToLowerInvariant(),
                string.Join(", ", v.Postes.Take(3).Select(x => $"{x.Nom} {Fmt.Pct(Fmt.Part(Math.Abs(x.Montant), somme))}")));
        }

        // --- Alertes ---
        // 1) Dépendance fournisseur
        var parFournisseur = res.Ventilations.FirstOrDefault(v => v.Dimension == "Fournisseur");
        // A single supplier would always hold the whole total, so at least two are required before
        // any supplier line is written.
        if (parFournisseur is not null && parFournisseur.Postes.Count >= 2)
        {
            var somme = parFournisseur.Postes.Sum(x => Math.Abs(x.Montant));
            // The first item is taken as the head supplier. A head whose name starts with "Autres
            // (" is never flagged and falls through to the info line. Amounts 600, 300 and 100
            // give a share of 60, which reaches the 50 threshold and warns.
            var tete = parFournisseur.Postes[0];
            var part = Fmt.Part(Math.Abs(tete.Montant), somme);
            if (part >= PartFournisseurDominant && !tete.Nom.StartsWith("Autres (", StringComparison.Ordinal))
            {
                b.Attention($"{tete.Nom} pèse à lui seul {Fmt.Pct(part)} du total ({V(tete.Montant)}).")
                 .Recommander($"Comparer les conditions de {tete.Nom} (remises, délais de paiement) à celles d'un second fournisseur : une telle dépendance affaiblit la négociation et expose aux ruptures.", false);
            }
            else
            {
                b.Info("Par fournisseur, en tête : " + Fmt.Liste(
                    parFournisseur.Postes.Take(3).Select(x => $"{x.Nom} ({Fmt.Pct(Fmt.Part(Math.Abs(x.Montant), somme))})"), 5) + ".");
            }
        }

        // 2) Achats sur bon de livraison
        if (net > 0 && res.NetBl > 0)
        {
            var part = Fmt.Part(res.NetBl, net);
            // The comparison is inclusive, so a share of exactly 30 already warns.
            if (part >= PartBlSignalee)
            {
                b.Attention($"{Fmt.Pct(part)} des achats de la période sont entrés sur bon de livraison ({Fmt.Da(res.NetBl)}).")
                 .Recommander("Vérifier que les factures correspondantes ont bien été saisies : l'écran « Lots » signale les produits en stock qu'aucune facture ne justifie (« BL sans facture »).", false);
            }
            else
            {
                b.Info($"{Fmt.Pct(part)} des achats sont entrés sur bon de livraison, le reste sur facture.");
            }
        }

        // 3) Avoirs
        if (net > 0 && res.NetAvoirs > 0)
        {
            // Credit notes are measured against the same invoice-plus-delivery-note base, and a
            // share of 5 already warns.
            var part = Fmt.Part(res.NetAvoirs, net);
            if (part >= PartAvoirsSignalee)
            {
                b.Attention($"Les avoirs représentent {Fmt.Pct(part)} des achats de la période ({Fmt.Da(res.NetAvoirs)} retournés ou crédités).")
                 .Recommander("Regarder dans le tableau quels fournisseurs concentrent les avoirs (axe « Type de pièce ») : des retours répétés signalent des commandes mal dimensionnées ou des livraisons non conformes.", false);
            }
            else
            {
                b.Info($"Avoirs de la période : {Fmt.Da(res.NetAvoirs)} ({Fmt.Pct(part)} des achats).");
            }
        }

        // 4) Remises financières obtenues (positif)
        if (res.NetRemisesFinancieres > 0)
        {
            b.Positif($"Remises financières obtenues : {Fmt.Da(res.NetRemisesFinancieres)}, déduites des achats nets.");
        }

        // 5) Remises
        if (res.TotalTtc > 0)
        {
            // The discount share divides by TotalTtc, not by net. With TotalTtc zero or negative,
            // no discount line appears.
            if (res.TotalRemise > 0)
            {
                b.Info($"Remises obtenues : {Fmt.Da(res.TotalRemise)}, soit {Fmt.Pct(Fmt.Part(res.TotalRemise, res.TotalTtc))} du TTC acheté.");
            }
            else
            {
                b.Info("Aucune remise n'a été enregistrée sur les achats de ce périmètre.");
            }
        }

        // 6) Période la plus forte / la plus faible
        var points = res.Serie.Points;
        // When the period is partial, the last point is dropped: six points leave five complete
        // ones.
        var complets = partielle && points.Count > 0 ? points.Take(points.Count - 1).ToList() : points.ToList();
        // Max and min need three complete periods. On ties, the earliest period in series order
        // wins, because OrderBy is stable.
        if (complets.Count >= 3)
        {
            var max = complets.OrderByDescending(p => p.Valeur).First();
            var min = complets.OrderBy(p => p.Valeur).First();
            b.Info($"Période la plus forte : {max.Label} ({V(max.Valeur)}) ; la plus faible : {min.Label} ({V(min.Valeur)}).");

            // The trend check skips yearly granularity and needs four complete periods. It
            // compares the last complete period with the average of the ones before it.
            if (granularite != Granularite.Annee && complets.Count >= 4)
            {
                var dernier = complets[^1];
                var moyenne = complets.Take(complets.Count - 1).Average(p => p.Valeur);
                // A zero or negative average skips the trend, which avoids dividing by it.
                if (moyenne > 0)
                {
                    var variation = Fmt.Variation(moyenne, dernier.Valeur);
                    // A variation of 25 warns, one of -25 gives an info line, anything in between
                    // stays silent, and a null variation writes nothing.
                    if (variation is { } v && v >= VariationSignificative)
                    {
                        b.Attention($"{nomMesure} : {dernier.Label} dépasse de {Fmt.Pct(v)} la moyenne des périodes précédentes ({V(dernier.Valeur)} contre {V(moyenne)}).")
                         .Recommander("Vérifier que les ventes ont suivi dans « Analyse croisée » : des achats en hausse sans ventes en face gonflent le stock et la dette fournisseur.", false);
                    }
                    else if (variation is { } recul && recul <= -VariationSignificative)
                    {
                        // recul is negative here, so it is negated to print a positive percentage.
                        b.Info($"{nomMesure} : {dernier.Label} est {Fmt.Pct(-recul)} sous la moyenne des périodes précédentes ({V(dernier.Valeur)} contre {V(moyenne)}).");
                    }
                }
            }
        }

        // The partial-period note is added even when too few complete periods exist for the other
        // period checks.
        if (partielle && points.Count > 0)
        {
            b.Info(points[^1].Label + " est en cours : ses chiffres sont partiels et ne sont pas comparés aux autres périodes.");
        }

        return b.Construire();
    }
}
