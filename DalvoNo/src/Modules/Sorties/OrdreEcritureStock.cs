namespace DalvoNo.Modules.Sorties;

public static class OrdreEcritureStock
{
    /// <summary>
    /// Ce que le mouvement retire du stock. Negatif quand il y ajoute, par
    /// exemple un avoir.
    /// </summary>
    public static decimal VariationStock(decimal? qteAvant, decimal? qteApres)
    {
        // Null quantities count as zero. For example, before 10 and after 4 gives 6 removed, while
        // before 4 and after 10 gives -6.
        return qteAvant.GetValueOrDefault() - qteApres.GetValueOrDefault();
    }

    /// <summary>
    /// Vrai quand le mouvement retire du stock et n'est pas un changement de lot.
    /// </summary>
    public static bool RendDuStock(decimal? qteAvant, decimal? qteApres, bool changeDeLot = false)
    {
        // A lot change moves quantity between lots without changing total stock, so it never
        // counts as returning stock even with a positive variation.
        return !changeDeLot && VariationStock(qteAvant, qteApres) > 0;
    }
}
