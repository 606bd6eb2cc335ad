using DalvoNo.Models;

namespace DalvoNo.Modules.Statistiques.Services;

/// <summary>
/// Arithmétique de l'écoulement des unités gratuites (UG) d'un lot sur les ventes.
///
/// On cumule les ventes du lot dans l'ordre chronologique ; l'UG du lot est un seuil, et chaque
/// vente reçoit la part du cumul qui tombe sous ce seuil.
/// </summary>
public static class EcoulementUg
{
    public static bool PorteDesUg(TypeBonus type)
        => type == TypeBonus.UG_Qte || type == TypeBonus.UG_Pourcent;

    public static decimal UgDuLot(decimal qteRecue, TypeBonus type, decimal valeurBonus)
    {
        if (qteRecue <= 0m || valeurBonus <= 0m || !PorteDesUg(type))
            return 0m;

        // Percentage bonus: the received quantity includes the free units. Example: 110 received
        // at 0.10 gives 110 - 100 = 10 UG.
        var ug = type == TypeBonus.UG_Qte
            ? valeurBonus
            : qteRecue - qteRecue / (1m + valeurBonus);

        // Whole received quantities get whole UG; otherwise four decimals. The result is then
        // clamped between 0 and the quantity received.
        ug = type == TypeBonus.UG_Pourcent && qteRecue == Math.Truncate(qteRecue)
            ? Math.Round(ug, 0, MidpointRounding.AwayFromZero)
            : Math.Round(ug, 4, MidpointRounding.AwayFromZero);

        return Math.Min(Math.Max(ug, 0m), qteRecue);
    }

    public static Dictionary<int, decimal> Repartir(decimal ugDuLot, IEnumerable<Vente> ventes)
    {
        var parLigne = new Dictionary<int, decimal>();
        if (ventes == null)
            return parLigne;

        decimal cumul = 0m;
        // Ties on date are ordered by line id, so the split is deterministic. Example: UG 5 with
        // sales 3, 4, 2 gives 3, 2, 0.
        foreach (var vente in ventes.OrderBy(x => x.Date).ThenBy(x => x.LigneSortieId))
        {
            var avant = Borner(cumul, ugDuLot);
            cumul += vente.Qte;
            // The same line id appearing twice keeps only its last share.
            parLigne[vente.LigneSortieId] = Borner(cumul, ugDuLot) - avant;
        }
        return parLigne;
    }

    public static decimal MontantUg(decimal montantNet, decimal qte, decimal qteUg)
    {
        if (qte == 0m || qteUg == 0m)
            return 0m;
        // The full quantity is free: return the net amount exactly to avoid rounding drift.
        if (qteUg == qte)
            return montantNet;
        return Math.Round(montantNet * qteUg / qte, 2, MidpointRounding.AwayFromZero);
    }

    private static decimal Borner(decimal cumul, decimal ug)
        => Math.Min(Math.Max(cumul, 0m), Math.Max(ug, 0m));

    public readonly record struct Vente(int LigneSortieId, DateTime Date, decimal Qte);
}
