namespace DalvoNo.Modules.Stock.LigneEntrees.ImportVignettes;

/// <summary>
/// Applique la quantité saisie par photo aux lignes reconnues par l'OCR.
/// </summary>
public static class VignetteQuantites
{
    /// <summary>
    /// quantitesParPhoto is indexed from 0 while Photo is 1-based. Lines change in place.
    /// </summary>
    public static void Appliquer(IList<LigneVignetteDraft> lignes, IReadOnlyList<int?> quantitesParPhoto)
    {
        foreach (LigneVignetteDraft ligne in lignes)
        {
            int i = ligne.Photo - 1;
            // A line with no Photo number or one outside the list keeps its own quantity.
            if (i < 0 || i >= quantitesParPhoto.Count) continue;
            // Only a positive quantity overrides the one the model read; null or zero leaves it.
            if (quantitesParPhoto[i] is int q && q > 0) ligne.Qte = q;
        }
    }
}
