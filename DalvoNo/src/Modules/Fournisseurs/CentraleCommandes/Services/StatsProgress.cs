namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services;

/// <summary>Phase du calcul des statistiques de réapprovisionnement.</summary>
public enum StatsPhase
{
    Idle,
    Draining,
    FullPass,
}

/// <summary>Avancement du calcul, publié par l'agrégateur vers la barre d'état.</summary>
public class StatsProgressEventArgs : EventArgs
{
    public StatsPhase Phase { get; init; }
    public int Pending { get; init; }
    public int Processed { get; init; }
    public bool HasError { get; init; }
    public string? ErrorMessage { get; init; }
}

public interface IStatsProgressReporter
{
    event EventHandler<StatsProgressEventArgs>? ProgressChanged;
    void Report(StatsProgressEventArgs e);
}

/// <summary>Relaie chaque avancement aux abonnés (partagé entre l'hôte d'agrégation et l'interface).</summary>
public class StatsProgressReporter : IStatsProgressReporter
{
    public event EventHandler<StatsProgressEventArgs>? ProgressChanged;

    public void Report(StatsProgressEventArgs e) => ProgressChanged?.Invoke(this, e);
}

/// <summary>Calcul de la vitesse d'écoulement injecté dans l'agrégateur.</summary>
public interface IVelocityCalculator
{
    /// <summary>Vitesse d'écoulement retenue (unités/jour) à partir des moyennes sur 7 et 30 jours.</summary>
    decimal Calculer(decimal moyenne7J, decimal moyenne30J);
}

/// <summary>
/// La plus forte des deux moyennes : une hausse récente n'est pas diluée par le mois, et une
/// semaine creuse n'efface pas la vente du mois.
/// </summary>
public class DefaultVelocityCalculator : IVelocityCalculator
{
    public decimal Calculer(decimal moyenne7J, decimal moyenne30J) => Math.Max(moyenne7J, moyenne30J);
}
