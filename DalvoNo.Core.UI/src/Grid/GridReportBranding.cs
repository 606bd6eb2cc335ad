namespace DalvoNo.Core.UI.Grid;

/// <summary>
/// Nom de l'application et infos de l'officine/contexte pour les impressions et les exports.
/// </summary>
public static class GridReportBranding
{
    /// <summary>Nom de l'application.</summary>
    public static string AppName = "DalvoNo";

    /// <summary>Nom de l'officine. Vide par défaut.</summary>
    public static string Officine;

    /// <summary>Contexte secondaire (adresse, identifiant). Vide par défaut.</summary>
    public static string Contexte;
}
