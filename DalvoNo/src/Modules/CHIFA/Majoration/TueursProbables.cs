/*
 * Matches killer products against the graph's molecule predictions. A product whose resolved node
 * is predicted at or above the threshold becomes a TueurProbable with a readable reason. The
 * result is ordered by probability, then molecule, already served, having an alternative and name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>
/// Rapproche les produits tueurs des prédictions du graphe : un tueur est retenu quand sa molécule
/// est prédite au-dessus du seuil d'affichage.
/// </summary>
public static class TueursProbables
{
    public const double SeuilAffichage = 0.1;

    public static IReadOnlyList<TueurProbable> Classer(
        IReadOnlyList<ProduitTueur> tueurs,
        IReadOnlyList<PredictionMolecule> predictions,
        Func<string, string>? nomDuNoeud = null,
        double seuil = SeuilAffichage,
        Func<string, string>? resoudre = null,
        IReadOnlySet<string>? codesServis = null)
    {
        // Null or empty inputs give an empty list instead of an exception.
        if (tueurs == null || tueurs.Count == 0 || predictions == null || predictions.Count == 0)
            return Array.Empty<TueurProbable>();

        // ToDictionary throws if two predictions share a node, so each node must appear once.
        var parNoeud = predictions.ToDictionary(p => p.Noeud);
        return tueurs
            .Select(t =>
            {
                // Without a resolver, or when it returns null, the product's own node is used for
                // the lookup.
                var noeud = resoudre?.Invoke(t.Noeud) ?? t.Noeud;
                // An unmatched product becomes a default tuple whose null Tueur the Where below
                // drops.
                return parNoeud.TryGetValue(noeud, out var prediction)
                    ? (Tueur: t, Noeud: noeud, Prediction: prediction)
                    : default;
            })
            .Where(x => x.Tueur != null && x.Prediction.Probabilite >= seuil)
            .Select(x => new TueurProbable(
                x.Tueur,
                x.Prediction.Probabilite,
                Raison(x.Prediction, nomDuNoeud),
                x.Noeud,
                codesServis?.Contains(x.Tueur.CodeCnas) ?? false))
            .OrderByDescending(t => t.Probabilite)
            .ThenBy(t => t.Molecule, StringComparer.Ordinal)
            .ThenByDescending(t => t.ProduitDejaServi)
            .ThenByDescending(t => t.Tueur.AAlternative)
            .ThenBy(t => t.Tueur.Nom, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Pourquoi la molécule est attendue : déjà servie, ou prescrite avec un code du panier.</summary>
    private static string Raison(PredictionMolecule p, Func<string, string>? nomDuNoeud)
    {
        // A prediction without a source node is explained only by past dispensing to this patient.
        if (p.Source == null) return "déjà servi à ce patient";
        var source = nomDuNoeud?.Invoke(p.Source) ?? p.Source;
        return p.DejaServiAuPatient
            ? "déjà servi à ce patient, et souvent prescrit avec " + source
            : "souvent prescrit avec " + source;
    }
}
