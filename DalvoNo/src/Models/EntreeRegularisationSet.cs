namespace DalvoNo.Models;

/// <summary>
/// A stock regularisation entry (goods put back into stock for a stated reason).
/// </summary>
public class EntreeRegularisationSet : EntreeSet
{
    private string? motif;
    public string? Motif { get => motif; set => SetProperty(ref motif, value); }
}
