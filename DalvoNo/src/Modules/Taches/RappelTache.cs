namespace DalvoNo.Modules.Taches;

/// <summary>
/// Une tâche à signaler, étiquetée « Nouveau » (elle vient d'arriver) ou « Relance ».
/// </summary>
public sealed class RappelTache
{
    public TacheLigne Ligne { get; init; } = new TacheLigne();
    public bool Nouvelle { get; init; }
    /// <summary>
    /// Any task not flagged as new is labelled a reminder; there is no third label.
    /// </summary>
    public string Etiquette => Nouvelle ? "Nouveau" : "Relance";
}
