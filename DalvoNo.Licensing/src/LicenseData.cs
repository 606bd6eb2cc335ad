/*
 * Defines the license payload that is signed as JSON, along with its three license tiers.
 */
namespace DalvoNo.Licensing;

/// <summary>
/// Represents the type of license.
/// </summary>
public enum LicenseType
{
    /// <summary>
    /// System.Text.Json stores enums as numbers by default, so reordering these members changes the
    /// meaning of issued licenses. Trial (0) is also the value when the JSON omits LicenseType.
    /// </summary>
    Trial,
    Standard,
    Professional
}

/// <summary>
/// Contains the core data of a license.
/// </summary>
public class LicenseData
{
    /// <summary>
    /// A new Guid is made on each construction, and deserialized JSON overwrites it when present.
    /// </summary>
    public Guid LicenseId { get; set; } = Guid.NewGuid();
    
    public string LicenseeName { get; set; } = string.Empty;
    
    public string LicenseeEmail { get; set; } = string.Empty;

    /// <summary>
    /// Unique machine identifier (SHA256 hash of the machine's hardware ID).
    /// </summary>
    public string HardwareId { get; set; } = string.Empty;

    /// <summary>
    /// The license expiration date in UTC.
    /// </summary>
    public DateTime ExpirationDate { get; set; } = DateTime.MaxValue;

    public LicenseType LicenseType { get; set; }

    /// <summary>
    /// Additional feature flags specific to this license.
    /// Format: Key -> Value (e.g. "EnableSync" -> "true", "MaxUsers" -> "5")
    /// </summary>
    public Dictionary<string, string> Features { get; set; } = new();
}
