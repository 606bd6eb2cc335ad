using DalvoNo.Models;

namespace DalvoNo.Modules.Taches;

/// <summary>
/// Un veilleur : il lit l'état du monde pour un type de tâche et dit ce qui mérite une tâche
/// (<see cref="DetectionTaches"/>). Le moteur l'interroge au plus une fois par <see cref="Cadence"/>.
/// </summary>
public interface IVeilleurTaches
{
    /// <summary>Code du type de tâche produit (TypesTaches).</summary>
    string Type { get; }

    /// <summary>Intervalle minimal entre deux détections.</summary>
    TimeSpan Cadence { get; }

    Task<DetectionTaches> DetecterAsync(AppDbContext db, TacheRoutageSet routage, DateTime maintenant,
        CancellationToken ct);
}
