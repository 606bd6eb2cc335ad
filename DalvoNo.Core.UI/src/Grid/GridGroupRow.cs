namespace DalvoNo.Core.UI.Grid;

/// <summary>Ligne de regroupement : clé du groupe et nombre d'enregistrements qu'il contient.</summary>
internal sealed class GridGroupRow
{
    /// <summary>
    /// Key is the group label as text and Count the number of records under it.
    /// </summary>
    public string Key { get; set; }

    public int Count { get; set; }
}
