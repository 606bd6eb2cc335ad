/*
 * Validates a license file in a fixed order and stops at the first failing check. It reads the XML
 * wrapper, checks the RSA signature over the raw JSON bytes with the given public key, and parses
 * the JSON into LicenseData. It then compares this machine's hashed hardware ID with the licensed
 * one and fixes the current time before the expiry test. That time comes from the injected time
 * service when it answers, otherwise from the local clock, which must not be earlier than the
 * HMAC-protected timestamp stored last. Each outcome, failures included, comes back as a
 * LicenseValidationResult.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Serialization;
using DalvoNo.Licensing.Services;

namespace DalvoNo.Licensing;

/// <summary>
/// Handles loading, parsing, and validating license files.
/// </summary>
public class LicenseManager
{
    private readonly IHardwareIdProvider _hardwareIdProvider;
    private readonly ITimeService _timeService;
    private readonly ISecureTimestampManager _secureTimestampManager;

    /// <summary>
    /// All three collaborators are required, and null for any of them throws ArgumentNullException
    /// at construction.
    /// </summary>
    public LicenseManager(
        IHardwareIdProvider hardwareIdProvider,
        ITimeService timeService,
        ISecureTimestampManager secureTimestampManager)
    {
        _hardwareIdProvider = hardwareIdProvider ?? throw new ArgumentNullException(nameof(hardwareIdProvider));
        _timeService = timeService ?? throw new ArgumentNullException(nameof(timeService));
        _secureTimestampManager = secureTimestampManager ?? throw new ArgumentNullException(nameof(secureTimestampManager));
    }

    /// <summary>
    /// Reads a license file from disk, verifies the cryptographic signature,
    /// ensures the machine ID matches, and checks the expiration date.
    /// </summary>
    /// <param name="licenseFilePath">Path to the .license file.</param>
    /// <param name="publicKeyXml">The RSA public key used to verify the signature.</param>
    /// <returns>A validation result containing the loaded license data and status.</returns>
    public async Task<LicenseValidationResult> ValidateLicenseAsync(string licenseFilePath, string publicKeyXml)
    {
        // This is checked first so a missing path gets its own status instead of the generic read
        // error below.
        if (!File.Exists(licenseFilePath))
        {
            return new LicenseValidationResult { Status = ValidationStatus.FileNotFound, Message = "License file not found." };
        }

        // 1. Read and Deserialize Signed Document
        SignedLicense? signedLicense;
        try
        {
            var serializer = new XmlSerializer(typeof(SignedLicense));
            using var fs = new FileStream(licenseFilePath, FileMode.Open, FileAccess.Read);
            // The root element and child elements must follow SignedLicense's default XML mapping.
            // Any I/O or XML error is reported as InvalidFileFormat with the exception message.
            signedLicense = (SignedLicense?)serializer.Deserialize(fs);
        }
        catch (Exception ex)
        {
            return new LicenseValidationResult { Status = ValidationStatus.InvalidFileFormat, Message = $"Error reading license file: {ex.Message}" };
        }

        // A missing element leaves its property at the empty-string default, so this catches a
        // wrapper that lacks either field.
        if (signedLicense == null || string.IsNullOrEmpty(signedLicense.LicenseDataB64) || string.IsNullOrEmpty(signedLicense.SignatureB64))
        {
            return new LicenseValidationResult { Status = ValidationStatus.InvalidFileFormat, Message = "Invalid license file format." };
        }

        // 2. Verify Signature
        byte[] licenseDataBytes;
        byte[] signatureBytes;
        try
        {
            using var rsa = RSA.Create();
            // FromXmlString expects the .NET RSAKeyValue XML form. A malformed key, bad Base64 in
            // either field or any crypto error lands in the catch below as InvalidSignature.
            rsa.FromXmlString(publicKeyXml);

            licenseDataBytes = Convert.FromBase64String(signedLicense.LicenseDataB64);
            signatureBytes = Convert.FromBase64String(signedLicense.SignatureB64);

            // The signature covers the decoded JSON bytes, not the Base64 text, using SHA-256 with
            // PKCS#1 v1.5 padding, so the signer must use the same pair.
            bool isSignatureValid = rsa.VerifyData(licenseDataBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!isSignatureValid)
            {
                return new LicenseValidationResult { Status = ValidationStatus.InvalidSignature, Message = "License signature is invalid. The file may have been tampered with." };
            }
        }
        catch (Exception)
        {
             return new LicenseValidationResult { Status = ValidationStatus.InvalidSignature, Message = "Failed to verify license signature due to invalid format." };
        }

        // 3. Deserialize License Data
        var licenseData = signedLicense.GetLicenseData();
        // GetLicenseData returns null when the signed JSON is the literal null.
        if (licenseData == null)
        {
            return new LicenseValidationResult { Status = ValidationStatus.InvalidFileFormat, Message = "Could not deserialize license data." };
        }

        // 4. Hardware ID Verification (Anti-Cheat)
        // The licenseData.HardwareId was pre-hashed when the activation code was generated.
        // We must hash the raw hardware ID of the current machine to compare them.
        string? rawHardwareId = _hardwareIdProvider.GetHardwareId();
        // An empty ID is reported as a machine mismatch rather than hashed and compared.
        if (string.IsNullOrEmpty(rawHardwareId))
        {
            return new LicenseValidationResult { Status = ValidationStatus.MachineMismatch, Message = "Could not retrieve hardware ID from the current machine." };
        }

        string currentHashedHardwareId = HardwareIdHelper.GetHashedString(rawHardwareId);
        // GetHashedString yields lowercase hex, so the case-insensitive compare also matches a
        // license holding the same hash in uppercase.
        if (!string.Equals(licenseData.HardwareId, currentHashedHardwareId, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseValidationResult { Status = ValidationStatus.MachineMismatch, Message = $"License is not valid for this machine." };
        }

        // 5. Time Verification (Anti-Tamper Time Bomb)
        DateTime? networkTime = await _timeService.GetNetworkTimeAsync();
        
        // Read the last known good timestamp securely
        DateTime lastKnownSecureTimestamp = _secureTimestampManager.ReadAndVerifyTimestamp(currentHashedHardwareId) ?? DateTime.MinValue;
        
        // An absent, edited or differently keyed timestamp file reads as null and becomes
        // MinValue, so any time passes the rollback check. With a network time no rollback check
        // is made and the file only moves forward. For example, stored 10:00 with network 09:00
        // leaves 10:00 in place.
        if (networkTime.HasValue)
        {
            // Update secure timestamp if network time is newer
            if (networkTime.Value > lastKnownSecureTimestamp)
            {
                _secureTimestampManager.SaveTimestamp(networkTime.Value, currentHashedHardwareId);
            }
        }
        else
        {
            // Offline fallback: use local clock, but verify against secure timestamp
            DateTime localTime = DateTime.UtcNow;
            
            // For example, stored 14:00 UTC with a local clock of 13:00 UTC gives ClockTampered,
            // while 15:00 passes and becomes the new stored floor.
            if (localTime < lastKnownSecureTimestamp)
            {
                // User rolled back clock
                return new LicenseValidationResult { Status = ValidationStatus.ClockTampered, Message = "System clock appears to have been rolled back. Please correct your system time." };
            }

            // Clock matches or has moved forward naturally.
            networkTime = localTime;
            // This save is unconditional because localTime is already known to be at least the
            // stored value.
            _secureTimestampManager.SaveTimestamp(localTime, currentHashedHardwareId);
        }

        if (!networkTime.HasValue)
        {
            return new LicenseValidationResult { Status = ValidationStatus.TimeCheckFailed, Message = "Could not verify the current time." };
        }

        // 6. Expiration Check
        if (networkTime.Value > licenseData.ExpirationDate)
        {
            // The comparison is strictly greater, so a time equal to ExpirationDate still passes.
            // A license without an expiry keeps DateTime.MaxValue and never fails here.
            return new LicenseValidationResult { Status = ValidationStatus.Expired, Message = $"License expired on {licenseData.ExpirationDate}." };
        }

        // Only this result carries LicenseData, and every failure leaves it null.
        return new LicenseValidationResult { Status = ValidationStatus.Valid, LicenseData = licenseData, Message = "License validated successfully!" };
    }
}

/// <summary>
/// Represents the result of a license validation attempt.
/// </summary>
public enum ValidationStatus
{
    /// <summary>
    /// Each failure maps to one step of ValidateLicenseAsync. ClockTampered arises only on the
    /// offline path, and InvalidSignature also covers an unreadable key or Base64.
    /// </summary>
    Valid,
    InvalidSignature,
    Expired,
    MachineMismatch,
    FileNotFound,
    InvalidFileFormat,
    ClockTampered,
    TimeCheckFailed
}

/// <summary>
/// Every result from ValidateLicenseAsync sets Message, and LicenseData is filled only when Status
/// is Valid.
/// </summary>
public class LicenseValidationResult
{
    public ValidationStatus Status { get; set; }
    public LicenseData? LicenseData { get; set; }
    public string Message { get; set; } = string.Empty;
}
