using DalvoNo.Modules.Produits.Lots;

namespace DalvoNo.Modules.Produits.Marges;

/// <summary>
/// Un point de l'historique des marges d'un produit.
/// </summary>
public readonly record struct PointMarge(DateTime Date, int LigneId, decimal Marge);

/// <summary>
/// Règles d'analyse des marges à la réception d'une entrée.
/// Fonctions pures.
/// </summary>
public static class AnalyseMarge
{
    /// <summary>Nombre de réceptions retenues pour la marge habituelle.</summary>
    public const int TailleHistorique = 50;

    public static decimal? MargeSaisie(decimal prixHt, decimal ppa)
    {
        // Fraction of the pre-tax price, rounded to 4 places: HT 100, PPA 108 gives 0.08. A price
        // of zero or less gives null, to avoid dividing by zero.
        return prixHt <= 0 ? null : Math.Round((ppa - prixHt) / prixHt, 4);
    }

    public static decimal MargeReelle(decimal prixVente, decimal net)
    {
        return prixVente - net;
    }

    /// <summary>Marge réelle en fraction du net d'achat (retours d'expérience — indicatif).</summary>
    public static decimal? MargeReellePourcent(decimal prixVente, decimal net)
    {
        // Same form as MargeSaisie but based on the net purchase cost: sale 110, net 100 gives
        // 0.1.
        return net <= 0 ? null : Math.Round((prixVente - net) / net, 4);
    }

    /// <summary>Médiane ; null si vide.</summary>
    public static decimal? Mediane(IEnumerable<decimal>? valeurs)
    {
        var tries = valeurs?.OrderBy(v => v).ToList();
        if (tries is null || tries.Count == 0)
            return null;
        var n = tries.Count;
        // For an even count the two middle values are averaged: {1,2,3,4} gives 2.5.
        return n % 2 == 1 ? tries[n / 2] : (tries[n / 2 - 1] + tries[n / 2]) / 2m;
    }

    /// <summary>
    /// Marge habituelle = médiane des marges du produit sur ses N dernières réceptions.
    /// Le point considéré ne compte pas dans sa propre référence.
    /// </summary>
    public static decimal? HabituelleAvant(IReadOnlyList<PointMarge>? historiqueTrie, DateTime date, int ligneId, int taille = TailleHistorique)
    {
        if (historiqueTrie is null || historiqueTrie.Count == 0)
            return null;
        // Binary search for the first point not before (date, ligneId), with LigneId breaking ties
        // on equal dates. The list must be sorted on that same key, or the cut lands in the wrong
        // place.
        int lo = 0, hi = historiqueTrie.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            var p = historiqueTrie[mid];
            if (p.Date < date || (p.Date == date && p.LigneId < ligneId))
                lo = mid + 1;
            else
                hi = mid;
        }
        var fin = lo;
        // Keeps at most the last taille points strictly before the current one, so the line never
        // counts toward its own reference.
        var debut = Math.Max(0, fin - taille);
        // Null when nothing comes earlier, or when taille is zero or less.
        if (fin <= debut)
            return null;

        var marges = new decimal[fin - debut];
        for (int i = debut; i < fin; i++)
            marges[i - debut] = historiqueTrie[i].Marge;
        return Mediane(marges);
    }

    /// <summary>
    /// Classe un point. Ordre : négative > nulle > coût inconnu > sous le minimum > sous l'habituelle > normale.
    /// </summary>
    public static StatutMarge Classer(decimal prixHt, decimal ppa, decimal prixVente, decimal net,
                                      decimal? minimum, decimal? habituelle, decimal ratio)
    {
        // Loss and zero-margin checks need a known cost; with net zero or less they are skipped
        // and classification falls to the entered margin.
        if (net > 0)
        {
            if (MargeNegativeLot.BoiteAPerte(prixVente, net))
                return StatutMarge.Negative;
            if (prixVente == net)
                return StatutMarge.Nulle;
        }

        var m = MargeSaisie(prixHt, ppa);
        if (m is null)
            return net > 0 ? StatutMarge.Normale : StatutMarge.CoutInconnu;
        // A minimum of zero or less is treated as unset.
        if (minimum is decimal mini && mini > 0 && m < mini)
            return StatutMarge.SousMinimum;
        // ratio scales the usual margin: usual 0.10 with ratio 0.8 flags any margin under 0.08.
        if (habituelle is decimal hab && hab > 0 && ratio > 0 && m < hab * ratio)
            return StatutMarge.SousHabituelle;
        return StatutMarge.Normale;
    }

    /// <summary>Vrai si le statut mérite alerte et justificatif.</summary>
    public static bool EstAnomalie(StatutMarge statut)
    {
        // Depends on enum order: every status declared after Normale counts as an anomaly.
        return statut > StatutMarge.Normale;
    }

    public static string Libelle(StatutMarge statut) => statut switch
    {
        StatutMarge.Negative => "Négative",
        StatutMarge.Nulle => "Nulle",
        StatutMarge.SousMinimum => "Sous le minimum",
        StatutMarge.SousHabituelle => "Sous l'habituelle",
        StatutMarge.CoutInconnu => "Coût inconnu",
        _ => "Normale",
    };
}
