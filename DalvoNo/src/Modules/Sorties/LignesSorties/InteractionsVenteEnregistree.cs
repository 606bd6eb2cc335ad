using System.Collections.Generic;
using System.Linq;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Modules.Sorties.LignesSorties;

/// <summary>
/// Détecteur d'interactions pour les <b>ventes déjà enregistrées</b>.
/// Fonction pure : aucun accès DB, les entrées sont passées en paramètre.
/// </summary>
public static class InteractionsVenteEnregistree
{
    private static readonly IReadOnlyList<InteractionVente> Aucune = [];

    /// <summary>
    /// Construit l'index (DciA, DciB) → max-severity à partir des interactions
    /// connues.
    /// </summary>
    public static Dictionary<long, InteractionConnue> Indexer(IEnumerable<InteractionConnue> connues)
    {
        // Key is the normalized pair from DciInteractionsCache.Cle, so (A,B) and (B,A) share one
        // entry.
        var index = new Dictionary<long, InteractionConnue>();
        if (connues is null)
        {
            return index;
        }

        foreach (var c in connues)
        {
            // Entries with a missing DCI or pairing a DCI with itself are dropped.
            if (c.DciA == 0 || c.DciB == 0 || c.DciA == c.DciB)
            {
                continue;
            }
            long cle = DciInteractionsCache.Cle(c.DciA, c.DciB);
            // Replaces the stored entry when the new one has a lower severity value, so for
            // duplicate pairs the lowest enum value wins; on equal values the first one seen
            // stays.
            if (!index.TryGetValue(cle, out var existant) || existant.Severity > c.Severity)
            {
                index[cle] = c;
            }
        }

        return index;
    }

    /// <summary>
    /// Détecte les paires d'interactions à partir d'une projection minimale des
    /// lignes. Retourne <see cref="Aucune"/> si moins de 2 DCI distinctes ou
    /// index vide.
    /// </summary>
    /// <param name="lignes">Séquence (DciId, Produit, Qte) ; ignore DciId == 0 et Qte &lt; 0.</param>
    /// <param name="index">Index paires normalisées → interaction la plus sévère (cf. <see cref="Indexer"/>).</param>
    public static IReadOnlyList<InteractionVente> Detecter(
        IEnumerable<(int DciId, string Produit, decimal Qte)> lignes,
        IReadOnlyDictionary<long, InteractionConnue> index)
    {
        // An empty index means no pair can match, so the empty result is returned at once.
        if (lignes is null || index is null || index.Count == 0)
        {
            return Aucune;
        }

        Dictionary<int, string>? dciVersProduit = null;
        foreach (var (dciId, nom, qte) in lignes)
        {
            // Lines with a negative quantity are ignored; zero quantity is still counted.
            if (dciId == 0 || qte < 0m)
            {
                continue;
            }
            (dciVersProduit ??= [])[dciId] = dciVersProduit.ContainsKey(dciId) ? dciVersProduit[dciId] : nom;
        }

        if (dciVersProduit is null || dciVersProduit.Count < 2)
        {
            return Aucune;
        }

        var dciIds = dciVersProduit.Keys.ToList();
        List<InteractionVente>? alertes = null;
        // Same pairwise scan as for the cart: n DCI give n(n-1)/2 lookups in the index.
        for (int i = 0; i < dciIds.Count - 1; i++)
        {
            for (int j = i + 1; j < dciIds.Count; j++)
            {
                long cle = DciInteractionsCache.Cle(dciIds[i], dciIds[j]);
                if (!index.TryGetValue(cle, out var detail))
                {
                    continue;
                }
                (alertes ??= []).Add(new InteractionVente(
                    dciVersProduit[dciIds[i]],
                    dciVersProduit[dciIds[j]],
                    detail.Id,
                    detail.Severity,
                    detail.Description,
                    detail.ConduiteATenir));
            }
        }

        if (alertes is null)
        {
            return Aucune;
        }

        // Same ordering as the cart detector, lowest severity value first, so both lists present
        // alerts consistently.
        alertes.Sort((a, b) => a.Severity.CompareTo(b.Severity));
        return alertes;
    }
}
