using System.Diagnostics;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Signes de vie de la boucle relais, lus par <see cref="ChienDeGarde"/> : un tour de boucle
/// (<see cref="MarquerBoucleActive"/>) ou un envoi réussi au hub (<see cref="MarquerVivant"/>).
/// La boucle est figée quand ni l'un ni l'autre n'a eu lieu depuis <see cref="SeuilFigee"/>.
/// </summary>
public sealed class EtatConnexionHub
{
    /// <summary>
    /// Well above the longest quiet spell of a live loop: a one-minute wait after a refused
    /// authentication, plus the 30 s HTTP timeouts of the auth and config calls and the 15 s hub
    /// start.
    /// </summary>
    public static readonly TimeSpan SeuilFigee = TimeSpan.FromMinutes(10);

    /// <summary>Monotonic clock readings, so a change of the system clock is never taken for a freeze.</summary>
    private long derniereBoucle = Stopwatch.GetTimestamp();
    private long dernierSigneHub = Stopwatch.GetTimestamp();

    public void MarquerBoucleActive() => Interlocked.Exchange(ref derniereBoucle, Stopwatch.GetTimestamp());

    public void MarquerVivant() => Interlocked.Exchange(ref dernierSigneHub, Stopwatch.GetTimestamp());

    /// <summary>Time since the latest sign of life, of either kind.</summary>
    public TimeSpan DepuisDerniereActivite =>
        Stopwatch.GetElapsedTime(Math.Max(Interlocked.Read(ref derniereBoucle), Interlocked.Read(ref dernierSigneHub)));

    public bool EstFigee => DepuisDerniereActivite > SeuilFigee;
}
