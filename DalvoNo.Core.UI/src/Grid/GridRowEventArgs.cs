namespace DalvoNo.Core.UI.Grid;

/// <summary>Ligne touchée (clic ou double-clic) : l'enregistrement et sa position dans la vue affichée.</summary>
public sealed class GridRowEventArgs : EventArgs
{
    public GridRowEventArgs(object record, int index)
    {
        Record = record;
        Index = index;
    }

    /// <summary>Enregistrement de la ligne (ou la ligne d'en-tête de groupe).</summary>
    public object Record { get; }

    /// <summary>Position dans la vue triée, filtrée et groupée.</summary>
    public int Index { get; }
}
