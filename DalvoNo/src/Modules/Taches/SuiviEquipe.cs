namespace DalvoNo.Modules.Taches;

/// <summary>Les indicateurs de l'équipe et les tâches du tableau de suivi.</summary>
public sealed class SuiviEquipe {
    /// <summary>
    /// Both lists start empty, so an empty team or board needs no null check.
    /// </summary>
    public List<IndicateursEmploye> Employes { get; init; } = new();
    public List<TacheLigne> Taches { get; init; } = new();
}
