/*
 * Contract for storing the last trusted UTC time. LicenseManager reads it as a rollback floor and
 * passes the hashed hardware ID as the key to both methods.
 */
namespace DalvoNo.Licensing.Services;

public interface ISecureTimestampManager
{
    /// <summary>
    /// Reads the secure timestamp and verifies the HMAC to prevent tampering.
    /// </summary>
    DateTime? ReadAndVerifyTimestamp(string hardwareId);

    /// <summary>
    /// Saves a new timestamp securely to stop clock rollback exploitations.
    /// </summary>
    void SaveTimestamp(DateTime timestampToSave, string hardwareId);
}
