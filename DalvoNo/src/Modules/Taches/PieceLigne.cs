namespace DalvoNo.Modules.Taches;

/// <summary>Une pièce d'une tâche, avec son auteur.</summary>
public sealed class PieceLigne {
    public int Id { get; init; }
    public string Type { get; init; } = "";
    public DateTime CreeLe { get; init; }
    /// <summary>
    /// Number of seconds; nothing here limits its range.
    /// </summary>
    public int DureeSecondes { get; init; }
    /// <summary>L'auteur de la pièce ; <c>null</c> quand on ne sait pas qui l'a posée.</summary>
    public string? Auteur { get; init; }
}
