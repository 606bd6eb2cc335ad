/*
 * Compares the products ordered with the stock entry lines received and produces one
 * reconciliation line per product, each carrying the discrepancies found. Calculer groups order
 * lines by product and merges duplicates with Fusionner. It pairs each product with its received
 * lines, which Rapprocher sums through Agreger and checks for quantity, free units, rebate and
 * price. Received products that were never ordered become off-order lines. Results are sorted with
 * EstConforme false first, then by product name. The display classes turn a line into text for a
 * grid.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes.Rapprochement;

public static class RapprochementCommande
{
    public static ResultatRapprochement Calculer(IEnumerable<LigneCommandeRapprochee> commande, IEnumerable<LigneEntreeSet> recues, TolerancesRapprochement? tolerances = null)
    {
        var tol = tolerances ?? TolerancesRapprochement.ParDefaut;

        var parProduit = recues.GroupBy(l => l.ProduitId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var lignes = new List<LigneRapprochement>();

        foreach (var cmd in commande.GroupBy(c => c.ProduitId).Select(Fusionner))
        {
            // A product with no delivery leaves liv null, so it is replaced by an empty list.
            // Removing the key means only the products that were never ordered are left for the
            // next loop.
            parProduit.TryGetValue(cmd.ProduitId, out var liv);
            liv ??= [];
            parProduit.Remove(cmd.ProduitId);
            lignes.Add(Rapprocher(cmd, liv, tol));
        }

        // Leftover products have no order behind them, so the ordered quantity, expected free
        // units, order price and expected rebate are zero, and the out-of-stock flag is false.
        foreach (var (prod, livs) in parProduit)
        {
            var r = Agreger(livs);
            lignes.Add(new LigneRapprochement(
                prod, NomProduit(livs), 0m, r.Facturee, r.Recue,
                0m, r.Ug, 0m, r.PrixUnitaire, 0m, r.Ristourne,
                [EcartRapprochement.HorsCommande],
                [.. livs.Select(l => l.Id)],
                false));
        }

        return new ResultatRapprochement(
            [.. lignes.OrderBy(l => l.EstConforme).ThenBy(l => l.Produit, StringComparer.CurrentCultureIgnoreCase)]);
    }

    private static LigneRapprochement Rapprocher(LigneCommandeRapprochee cmd, List<LigneEntreeSet> recues, TolerancesRapprochement tol)
    {
        var r = Agreger(recues);
        var ecarts = new List<EcartRapprochement>();

        if (recues.Count == 0)
        {
            // A missing delivery counts only when the supplier did not report the product out of
            // stock and a positive quantity was ordered.
            if (!cmd.EnRupture && cmd.QteCommandee > 0)
                ecarts.Add(EcartRapprochement.NonLivre);
        }
        else
        {
            // The billed quantity may differ by up to tol.Quantite. For example, with 10 ordered
            // and a tolerance of 1, billing 8 gives Manquant, billing 9 gives nothing, and billing
            // 12 gives Excedent.
            if (r.Facturee < cmd.QteCommandee - tol.Quantite)
                ecarts.Add(EcartRapprochement.Manquant);
            else if (r.Facturee > cmd.QteCommandee + tol.Quantite)
                ecarts.Add(EcartRapprochement.Excedent);

            // Expected free units are prorated to the billed quantity, and half a unit of slack
            // absorbs rounding.
            if (cmd.UgAttendue > 0 && r.Ug < ProrataUg(cmd, r.Facturee) - 0.5m)
                ecarts.Add(EcartRapprochement.UgManquante);

            if (cmd.RistourneAttendue > 0 && r.Ristourne < cmd.RistourneAttendue - 0.0001m)
                ecarts.Add(EcartRapprochement.RemiseManquante);

            if (!cmd.PrixEstime && cmd.PrixAchat > 0 && r.PrixUnitaire > 0)
            {
                // The wider of the fixed and percentage thresholds applies. For a price of 20,
                // with PrixMontant 0.5 and PrixPourcent 0.05, the threshold is max(0.5, 1) = 1, so
                // 21.5 is flagged as higher.
                var seuil = Math.Max(tol.PrixMontant, cmd.PrixAchat * tol.PrixPourcent);
                if (r.PrixUnitaire > cmd.PrixAchat + seuil) ecarts.Add(EcartRapprochement.PrixPlusEleve);
                else if (r.PrixUnitaire < cmd.PrixAchat - seuil) ecarts.Add(EcartRapprochement.PrixPlusBas);
            }
        }

        return new LigneRapprochement(
            cmd.ProduitId, cmd.Produit, cmd.QteCommandee, r.Facturee, r.Recue,
            cmd.UgAttendue, r.Ug, cmd.PrixAchat, r.PrixUnitaire, cmd.RistourneAttendue, r.Ristourne,
            ecarts, [.. recues.Select(l => l.Id)], cmd.EnRupture);
    }

    /// <summary>
    /// UG_Pourcent floors billed times rate, so 25 billed at 0.1 gives 2. UG_Qte scales the bonus
    /// by the billed share, capped at 1, so a bonus of 5 with 10 of 20 billed gives 2.5.
    /// </summary>
    private static decimal ProrataUg(LigneCommandeRapprochee cmd, decimal facturee) => cmd.TypeBonus switch
    {
        TypeBonus.UG_Pourcent => Math.Floor(facturee * cmd.ValeurBonus),
        TypeBonus.UG_Qte when cmd.QteCommandee > 0 => cmd.ValeurBonus * Math.Min(1m, facturee / cmd.QteCommandee),
        _ => cmd.UgAttendue
    };

    /// <summary>
    /// Duplicate lines for one product become a single line, and all other fields come from the
    /// first line. The price is weighted by quantity, so 10 at 2 plus 30 at 4 gives 40 at 3.5.
    /// </summary>
    private static LigneCommandeRapprochee Fusionner(IGrouping<Guid, LigneCommandeRapprochee> g)
    {
        var l = g.ToList();
        if (l.Count == 1) return l[0];
        var qte = l.Sum(x => x.QteCommandee);
        return l[0] with
        {
            QteCommandee = qte,
            PrixAchat = qte == 0 ? l[0].PrixAchat : l.Sum(x => x.QteCommandee * x.PrixAchat) / qte,
            ValeurBonus = l[0].TypeBonus == TypeBonus.UG_Qte ? l.Sum(x => x.ValeurBonus) : l[0].ValeurBonus,
            EnRupture = l.All(x => x.EnRupture),
            PrixEstime = l.Any(x => x.PrixEstime)
        };
    }

    private readonly record struct Recu(decimal Recue, decimal Facturee, decimal Ug, decimal PrixUnitaire, decimal Ristourne);

    /// <summary>
    /// An empty list yields all zeros. Free units are what was received beyond what was paid,
    /// floored at zero. The unit price is the quantity-weighted Net rounded to 2 decimals, and the
    /// rebate is the highest one found.
    /// </summary>
    private static Recu Agreger(List<LigneEntreeSet> lignes)
    {
        if (lignes.Count == 0) return default;

        var recues = lignes.Sum(l => l.Qte);
        var payees = lignes.Sum(l =>
            l.TypeBonus == TypeBonus.UG_Pourcent && l.ValeurBonus > 0
                ? PayeesPourRecues(l.Qte, l.ValeurBonus)
                : LigneEntreeUpdater.QtePayeeHorsUg(l));
        var ug = Math.Max(0m, recues - payees);
        var pu = recues == 0 ? 0m : Math.Round(lignes.Sum(l => l.Net * l.Qte) / recues, 2);
        var ris = lignes.Where(l => l.TypeBonus == TypeBonus.Ristourne).Select(l => l.ValeurBonus).DefaultIfEmpty(0m).Max();

        return new Recu(recues, payees, ug, pu, ris);
    }

    /// <summary>
    /// Returns the largest whole n with n + floor(n × taux) ≤ recues. For 11 received at 0.1,
    /// floor(11/1.1) = 10; 11 would need 12, so the result is 10. Fractional quantities fall back
    /// to plain division.
    /// </summary>
    internal static decimal PayeesPourRecues(decimal recues, decimal taux)
    {
        if (taux <= 0 || recues <= 0) return recues;
        if (recues != Math.Floor(recues)) return recues / (1m + taux);
        var n = Math.Floor(recues / (1m + taux));
        while (n + 1 + Math.Floor((n + 1) * taux) <= recues) n++;
        while (n > 0 && n + Math.Floor(n * taux) > recues) n--;
        return n;
    }

    private static string NomProduit(List<LigneEntreeSet> lignes)
        => lignes.Select(l => l.Produit?.NomCommercial).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "Produit";
}

public sealed class LigneRapprochementAffichee(LigneRapprochement l)
{
    public string Produit => l.Produit;
    public decimal QteCommandee => l.QteCommandee;
    public decimal QteFacturee => l.QteFacturee;
    /// <summary>
    /// Shows "received / expected", or nothing when both are zero.
    /// </summary>
    public string Ug => l.UgAttendue > 0 || l.UgRecue > 0 ? $"{l.UgRecue:0.##} / {l.UgAttendue:0.##}" : "";
    public decimal PrixCommande => l.PrixCommande;
    public decimal PrixFacture => l.PrixFacture;
    public bool EstConforme => l.EstConforme;
    public string Ecarts => l.EstConforme ? "✓ Conforme" : string.Join(" · ", l.Ecarts.Select(Libelle));

    private string Libelle(EcartRapprochement e) => e switch
    {
        EcartRapprochement.NonLivre => "Non livré",
        EcartRapprochement.Manquant => $"Manque {l.QteCommandee - l.QteFacturee:0.##}",
        EcartRapprochement.Excedent => $"Excédent +{l.QteFacturee - l.QteCommandee:0.##}",
        EcartRapprochement.HorsCommande => "Hors commande",
        EcartRapprochement.PrixPlusEleve => "Prix plus élevé",
        EcartRapprochement.PrixPlusBas => "Prix plus bas",
        EcartRapprochement.UgManquante => "UG manquante",
        EcartRapprochement.RemiseManquante => "Remise manquante",
        _ => e.ToString()
    };
}

public sealed record CandidateAffichee(EntreeRapprochable Entree)
{
    public string Libelle => RapprochementCommandeViewModel.Libelle(Entree);
}
