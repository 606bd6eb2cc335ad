namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

/// <summary>Règle métier SHP d'un produit : ce que ses achats précédents montrent, pour valider
/// une valeur lue sur une facture.</summary>
public sealed record ContexteShp(bool? EstMedicament, decimal? DernierShp, DateTime? DernierAchat);

/// <summary>
/// Réconcilie un SHP (Supplément d'ordonnance) lu par l'OCR.
/// Les seules valeurs légales sont 0 €, 0,15 € et 0,25 €, un SHP est un montant TTC
/// et ne porte jamais de décimale hors barème.
/// En clair : un OCR qui perd la virgule invente un « 15 » ou « 25 » € impossible sur un TTC.
/// </summary>
public static class ShpReconciler
{
    /// <summary>
    /// Order matters to Snap: the first entry is the starting best, and on equal distance the
    /// earlier value is kept.
    /// </summary>
    public static readonly decimal[] AllowedValues = [0m, 0.15m, 0.25m];

    public static decimal Snap(decimal raw)
    {
        // Values already on the scale pass through unchanged, so snapping twice gives the same
        // result.
        if (AllowedValues.Contains(raw))
            return raw;

        // Lecture hors barème sous 3 : la virgule a glissé (« 1,5 » pour « 0,15 »,
        // « 2,5 » pour « 0,25 ») - la partie entière désigne la valeur du barème.
        if (raw >= 0m && raw < 3m)
        {
            // Truncating means only the integer part matters: 1.5 and 1.99 both give 0.15, and 0.2
            // gives 0.
            decimal i = decimal.Truncate(raw);
            return i switch { 0 => 0m, 1 => 0.15m, _ => 0.25m };
        }

        // Une virgule perdue donne « 15 » ou « 25 » : lu en centimes, c'est une valeur du barème.
        if (AllowedValues.Contains(raw / 100m))
            return raw / 100m;

        // Only values below 0 or from 3 up reach this point. Negatives snap to 0, and anything
        // else from 3 up snaps to 0.25, the largest scale value.
        decimal best = AllowedValues[0];
        decimal bestDelta = Math.Abs(raw - best);
        foreach (decimal candidate in AllowedValues[1..])
        {
            decimal delta = Math.Abs(raw - candidate);
            // A strict comparison means a tie never replaces the earlier, smaller candidate.
            if (delta < bestDelta)
            {
                bestDelta = delta;
                best = candidate;
            }
        }
        return best;
    }
}
