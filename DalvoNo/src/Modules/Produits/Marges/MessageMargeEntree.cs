/*
 * Builds the French texts of the margin-anomaly panel from LigneMargeEntree rows: a header for the
 * entry or entries, one message per row chosen by its margin status, and a per-row key. Amounts
 * and dates use fr-FR formatting.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DalvoNo.Modules.Produits.Marges;

/// <summary>
/// Textes du panneau d'anomalies — l'en-tête de l'entrée et chaque ligne avec
/// l'état de sa marge.
/// </summary>
public static class MessageMargeEntree
{
    static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    public static string Entete(IReadOnlyCollection<LigneMargeEntree> lignes)
    {
        var premiere = lignes?.FirstOrDefault();
        // A null or empty collection falls back to a generic header.
        if (premiere is null) return "📉 Marges anormales à l'entrée";

        // With one distinct entry, the header names its document and number. Otherwise it gives a
        // count, so rows from 3 entries give "3 entrées". The supplier and date always come from
        // the first row.
        var nbEntrees = lignes!.Select(l => l.EntreeId).Distinct().Count();
        var piece = nbEntrees == 1
            ? premiere.Piece + " n° " + (string.IsNullOrWhiteSpace(premiere.NumeroEntree)
                                          ? "—" : premiere.NumeroEntree)
            : $"{nbEntrees} entrées";
        var fournisseur = string.IsNullOrWhiteSpace(premiere.Fournisseur)
            ? string.Empty : " · " + premiere.Fournisseur;
        return $"📉 Marges anormales — {piece}{fournisseur} · "
             + premiere.DateEntree.ToString("dd/MM/yyyy", Fr);
    }

    public static string Ligne(LigneMargeEntree l)
    {
        // Margins are fractions, so 0.125 becomes "12,5 %", and null becomes "—".
        static string pct(decimal? f) => f is null ? "—" : (f.Value * 100m).ToString("0.#", Fr) + " %";
        static string da(decimal v) => v.ToString("N2", Fr);

        var prod = string.IsNullOrWhiteSpace(l.Lot) ? l.Produit : l.Produit + " (lot " + l.Lot + ")";

        // Statuses not listed here yield null instead of a message.
        return l.Statut switch
        {
            StatutMarge.Negative =>
                $"🔴 {prod} — vendu à perte : prix de vente {da(l.PrixVente)} < revient {da(l.Net)} "
                + $"({da(l.MargeReelle)} DA/boîte)",
            StatutMarge.Nulle =>
                $"⚪ {prod} — aucune marge : prix de vente = revient ({da(l.Net)})",
            StatutMarge.SousMinimum =>
                $"🟠 {prod} — marge {pct(l.MargeSaisie)} < minimum {pct(l.Minimum)} (prix de vente {da(l.PrixVente)})",
            StatutMarge.SousHabituelle =>
                $"🟡 {prod} — marge {pct(l.MargeSaisie)}, habituelle {pct(l.Habituelle)} (prix de vente {da(l.PrixVente)})",
            _ => null
        };
    }

    /// <summary>
    /// Invariant culture keeps the key the same whatever the current culture. The prices are part
    /// of the key, so the same row with a changed price gets a new key.
    /// </summary>
    public static string CleUnicite(LigneMargeEntree l) =>
        string.Create(CultureInfo.InvariantCulture,
            $"marge-entree-{l.LigneId}-{l.Statut}-{l.PrixVente:0.00}-{l.Ppa:0.00}-{l.PrixHt:0.00}");
}
