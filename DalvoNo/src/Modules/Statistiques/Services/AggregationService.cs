using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using DalvoNo.Models;
using DalvoNo.Models.Statistiques;

namespace DalvoNo.Modules.Statistiques.Services;

/// <summary>
/// Payload of a progress report; HasError with ErrorMessage marks a failed step, while Pending and
/// Processed carry counts.
/// </summary>
public sealed class AnalyticsProgressEventArgs : EventArgs
{
    public AnalyticsPhase Phase { get; init; }
    public int Pending { get; init; }
    public int Processed { get; init; }
    public bool HasError { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Rapporteur de progression des analytiques — appelé depuis <see cref="StatistiquesAggregationService"/> et
/// observé via <see cref="IAnalyticsProgressReporter"/>.
/// </summary>
public sealed class AnalyticsProgressReporter : IAnalyticsProgressReporter
{
    /// <summary>Levé depuis le thread appelant — le consommateur marshalle sur Dispatcher s'il y a une UI.</summary>
    public event EventHandler<AnalyticsProgressEventArgs>? ProgressChanged;

    /// <summary>
    /// With no subscriber the report is dropped silently; a handler that throws propagates back
    /// into the reporting step.
    /// </summary>
    public void Report(AnalyticsProgressEventArgs e) => ProgressChanged?.Invoke(this, e);
}
