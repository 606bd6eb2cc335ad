namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

/// <summary>
/// Restauration de l'ordre imprimé des lignes d'une facture lue : quand les numéros de ligne
/// lus forment une suite complète, sans trou ni doublon, les lignes sont triées sur ce numéro.
/// Sinon l'ordre de lecture est conservé.
/// </summary>
public static class InvoiceLineOrder
{
    /// <summary>
    /// Les lignes sont réordonnées par numéro quand celui-ci désigne bien l'ordre imprimé.
    /// </summary>
    /// <returns>Vrai s'il y a eu un changement.</returns>
    /// <remarks>
    /// Utilisable exige que les numéros soient tous positifs, distincts, et que
    /// maximum − minimum = nombre de lignes − 1. Un numéro absent, en double ou hors de cette
    /// plage laisse la liste dans l'ordre de lecture.
    /// </remarks>
    public static bool Restaurer(InvoiceParseResult? parsed)
    {
        List<LigneItemDraft>? lignes = parsed?.LigneEntrees;
        if (lignes is null || lignes.Count <= 1) return false;
        // An unusable numbering leaves the read order untouched.
        if (!NumerotationUtilisable(lignes)) return false;

        List<LigneItemDraft> triees = lignes.OrderBy(l => l.NumeroLigne).ToList();
        // Compares references: false when the sort changed nothing, so callers can tell whether
        // the order moved.
        if (triees.SequenceEqual(lignes)) return false;

        // A new list is assigned rather than sorting in place, so the original list keeps its read
        // order.
        parsed!.LigneEntrees = triees;
        return true;
    }

    /// <remarks>
    /// Unicité par <see cref="HashSet{T}"/> et plage par un minimum et un maximum, en un seul
    /// passage.
    /// </remarks>
    private static bool NumerotationUtilisable(IReadOnlyList<LigneItemDraft> lignes)
    {
        HashSet<int> numeros = new();
        int minimum = int.MaxValue;
        int maximum = int.MinValue;
        foreach (LigneItemDraft ligne in lignes)
        {
            // Zero stands for a missing number, so any line without one disables the reordering.
            if (ligne.NumeroLigne <= 0) return false;          // absent, ou lu avec un signe
            if (!numeros.Add(ligne.NumeroLigne)) return false; // doublon
            if (ligne.NumeroLigne < minimum) minimum = ligne.NumeroLigne;
            if (ligne.NumeroLigne > maximum) maximum = ligne.NumeroLigne;
        }

        // Distinct numbers whose span equals count − 1 leave no gap: 3, 4, 5 for three lines pass,
        // 1, 2, 4 fail.
        return maximum - minimum == lignes.Count - 1;
    }
}
