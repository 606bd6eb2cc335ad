using System.Collections.Generic;
using System.Linq;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.LignesSorties;

/// <summary>
/// Détection pure des interactions médicamenteuses à l'intérieur d'un panier.
///
/// Aucun état : reçoit les lignes du panier, retourne les alertes.
/// </summary>
public static class InteractionsPanier
{
    /// <summary>
    /// Shared empty result, so callers never receive null and nothing is allocated when there is no
    /// alert.
    /// </summary>
    private static readonly IReadOnlyList<InteractionAlerte> Aucune = [];

    /// <summary>
    /// Retourne toutes les paires d'interactions connues entre les DCI
    /// représentées dans le panier. Tri par sévérité.
    /// </summary>
    public static IReadOnlyList<InteractionAlerte> Detecter(IEnumerable<LigneSortieSet> lignes)
    {
        // An empty cache means no pair can match, so the scan of the lines is skipped.
        if (lignes is null || DciInteractionsCache.NombrePaires == 0)
        {
            return Aucune;
        }

        Dictionary<int, string>? dciVersProduit = null;

        foreach (var ligne in lignes)
        {
            // Lines without a DCI (zero) and return lines take no part in the check.
            if (ligne is null || ligne.DciId == 0 || ligne.IsRetour)
            {
                continue;
            }

            dciVersProduit ??= new Dictionary<int, string>();

            // With several lines of the same DCI, the first product name seen is the one shown in
            // the alert.
            if (!dciVersProduit.ContainsKey(ligne.DciId))
            {
                dciVersProduit[ligne.DciId] = ligne.Produit;
            }
        }

        // At least two distinct DCI are needed to form a pair.
        if (dciVersProduit is null || dciVersProduit.Count < 2)
        {
            return Aucune;
        }

        var dciIds = dciVersProduit.Keys.ToList();
        List<InteractionAlerte>? alertes = null;

        // Each unordered pair is checked once: with 4 DCI that gives 6 lookups.
        for (int i = 0; i < dciIds.Count - 1; i++)
        {
            for (int j = i + 1; j < dciIds.Count; j++)
            {
                if (!DciInteractionsCache.TryGet(dciIds[i], dciIds[j], out var detail))
                {
                    continue;
                }

                (alertes ??= []).Add(new InteractionAlerte(
                    dciVersProduit[dciIds[i]],
                    dciVersProduit[dciIds[j]],
                    detail));
            }
        }

        if (alertes is null)
        {
            return Aucune;
        }

        // Ascending order on the severity enum puts lower values first.
        alertes.Sort((a, b) => a.Severity.CompareTo(b.Severity));
        return alertes;
    }
}
