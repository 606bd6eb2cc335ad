/*
 * Abstracts how the raw machine identifier is obtained. LicenseManager hashes it and treats null
 * or empty as a failure.
 */
namespace DalvoNo.Licensing.Services;

public interface IHardwareIdProvider
{
    /// <summary>
    /// Retrieves the hardware identifier of the current machine.
    /// </summary>
    /// <returns>A string representing the hardware ID (e.g. Disk Serial Number).</returns>
    string GetHardwareId();
}
