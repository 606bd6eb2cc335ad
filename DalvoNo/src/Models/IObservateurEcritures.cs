namespace DalvoNo.Models;

/// <summary>
/// Observer of the writes of an <see cref="AppDbContext"/>: it sees the pending changes before
/// the save and may return an action that runs once the save has succeeded.
/// </summary>
public interface IObservateurEcritures
{
    System.Action? Capturer(AppDbContext context);
    Task<System.Action?> CapturerAsync(AppDbContext context, CancellationToken cancellationToken);
}
