/*
 * Supplies an external current time, and a null result makes LicenseManager fall back to the local
 * clock.
 */
namespace DalvoNo.Licensing.Services;

public interface ITimeService
{
    /// <summary>
    /// Fetches the current UTC time from an external NTP server or API.
    /// </summary>
    /// <returns>The network time, or null if offline/failed.</returns>
    Task<DateTime?> GetNetworkTimeAsync();
}
