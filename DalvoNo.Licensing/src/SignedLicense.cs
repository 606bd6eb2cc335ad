/*
 * Wraps a license as two Base64 strings, the JSON of a LicenseData and its RSA signature, which
 * XmlSerializer reads from the license file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Serialization;

namespace DalvoNo.Licensing;

/// <summary>
/// Represents a cryptographically signed license document.
/// The document contains the original LicenseData (serialized to JSON)
/// and a RSA digital signature of that JSON data.
/// </summary>
public class SignedLicense
{
    /// <summary>
    /// Base64 encoded JSON string of the LicenseData object.
    /// </summary>
    public string LicenseDataB64 { get; set; } = string.Empty;

    /// <summary>
    /// Base64 encoded RSA digital signature.
    /// </summary>
    public string SignatureB64 { get; set; } = string.Empty;

    /// <summary>
    /// Deserializes the LicenseDataB64 into a LicenseData object.
    /// </summary>
    public LicenseData? GetLicenseData()
    {
        // Throws FormatException on invalid Base64 and JsonException on malformed JSON, and
        // returns null only for the literal JSON null. JSON property names must match
        // LicenseData's exactly, as System.Text.Json is case-sensitive by default.
        byte[] jsonBytes = Convert.FromBase64String(LicenseDataB64);
        return JsonSerializer.Deserialize<LicenseData>(jsonBytes);
    }
}
