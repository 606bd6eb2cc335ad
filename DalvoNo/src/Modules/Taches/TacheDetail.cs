namespace DalvoNo.Modules.Taches;

/// <summary>Le détail d'une tâche — sa fiche, ses étapes, son historique et ses pièces jointes.</summary>
public sealed class TacheDetail {
    /// <summary>
    /// Each list starts empty rather than null, so a page can read a detail that has no steps,
    /// history or attachments.
    /// </summary>
    public TacheLigne Tache { get; init; } = new();
    public List<EtapeLigne> Etapes { get; init; } = new();
    public List<EvenementLigne> Historique { get; init; } = new();
    public List<PieceLigne> Pieces { get; init; } = new();
}
