namespace DalvoNo.Core.UI.Grid
{
    public enum GridSizeMode
    {
        Fixed,

        Star,
    }

    // Reductions de pied de colonne.
    public enum GridSummaryType
    {
        None,
        Sum,
        Average,
        Count,
        Min,
        Max,
    }

    // Mode d'affichage d'une cellule date : relatif / exact / echeance.
    public enum GridDateAffichage
    {
        // Cf. Dates.DatesLisibles.Relative
        Relatif,
        // Date exacte selon le motif
        Exact,
        // Cf. Dates.DatesLisibles.Echeance
        Echeance
    }

    public enum GridSortDirection
    {
        None,
        Ascending,
        Descending
    }

    // Alignement horizontal des cellules / entetes dans la sortie PDF.
    public enum PdfAlign { Left, Center, Right }
}
