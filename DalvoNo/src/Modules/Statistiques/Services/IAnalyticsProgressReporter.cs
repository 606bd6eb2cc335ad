namespace DalvoNo.Modules.Statistiques.Services;

/// <summary>
/// Progression et erreurs du recalcul des statistiques, partagées entre le worker et l'interface.
/// </summary>
public interface IAnalyticsProgressReporter
{
    event EventHandler<AnalyticsProgressEventArgs>? ProgressChanged;

    void Report(AnalyticsProgressEventArgs e);
}

/// <summary>Étape du pipeline d'agrégation qu'un rapport de progression décrit.</summary>
public enum AnalyticsPhase
{
    Idle,
    Bootstrap,
    DrainVentes,
    DrainAchats,
    FullPass,
    FullPassDone
}
