using Prism.Regions;

namespace DalvoNo.Core.Security.Services;

/// <summary>
/// Information handed to a close action when a view is denied access.
/// </summary>
public sealed class ViewCloseContext
{
    public IRegion Region         { get; init; } = null!;
    public object  View           { get; init; } = null!;
    public object  ViewModel      { get; init; } = null!;
    public string  DeniedResource { get; init; } = string.Empty;

    /// <summary>
    /// Removes the view from its region; falls back to deactivating it.
    /// </summary>
    public void RemoveDefault()
    {
        // Any exception from Remove falls back to Deactivate. Failures there are swallowed, so the
        // view may stay in the region with no error raised.
        try { Region.Remove(View); }
        catch
        {
            try { Region.Deactivate(View); }
            catch { }
        }
    }
}
