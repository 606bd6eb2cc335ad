namespace DalvoNo.Models;

/// <summary>
/// Social insurance body of a client.
/// </summary>
public enum InsuranceProvider
{
    None,
    CNAS,
    CASNOS,
}
