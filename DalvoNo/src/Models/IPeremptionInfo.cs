namespace DalvoNo.Models;

/// <summary>
/// A row that knows whether its lot is expired or close to expiry (used to colour lists).
/// </summary>
public interface IPeremptionInfo
{
    bool IsPerime { get; }
    bool IsProchePeremption { get; }
}
