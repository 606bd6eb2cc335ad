/*
 * Provides the same timestamp storage as FileSecureTimestampManager through static methods,
 * without a mutex. It uses the same file under CommonApplicationData, the same "ticks:hmac" layout
 * and the same HMAC-SHA256 keyed by the hardware ID, so each can read what the other wrote. Any
 * I/O or parse failure ends as null or a skipped write.
 */
using System.Security.Cryptography;
using System.Text;

namespace DalvoNo.Licensing;

/// <summary>
/// Manages a cryptographically secured timestamp file to prevent users from resetting trial clocks.
/// </summary>
internal static class SecureTimestampManager
{
    private static string GetStoragePath()
    {
        // Store in a hidden folder under ProgramData
        string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalvoNo");
        Directory.CreateDirectory(appDataFolder);
        // Use an obfuscated or hidden filename
        return Path.Combine(appDataFolder, "sp_sys.dat");
    }

    /// <summary>
    /// Reads the secure timestamp and verifies the HMAC to prevent tampering.
    /// </summary>
    public static DateTime? ReadAndVerifyTimestamp(string hardwareId)
    {
        string filePath = GetStoragePath();
        // An absent file means no floor yet and is reported as null.
        if (!File.Exists(filePath)) return null;

        try
        {
            string rawData = File.ReadAllText(filePath);
            string[] parts = rawData.Split(':');
            // Base64 never contains ':', so a valid file splits into exactly two parts.
            if (parts.Length != 2) return null;

            string tsBase64 = parts[0];
            string hmac = parts[1];

            // Verify HMAC
            string expectedHmac = CalculateHmac(tsBase64, hardwareId);
            // Any change to the tick text, or a different hardwareId key, makes the HMAC differ
            // and gives null.
            if (hmac != expectedHmac)
            {
                // User attempted to manually edit the file
                return null;
            }

            // Decode and parse
            if (long.TryParse(tsBase64, out long ticks))
            {
                return new DateTime(ticks, DateTimeKind.Utc);
            }
        }
        catch
        {
            // Ignore missing/corrupt file
        }

        return null;
    }

    /// <summary>
    /// Saves a new timestamp securely.
    /// </summary>
    public static void SaveTimestamp(DateTime timestampToSave, string hardwareId)
    {
        try
        {
            // ToUniversalTime converts Local or Unspecified times first, so reads can mark the
            // parsed ticks as Utc.
            string data = timestampToSave.ToUniversalTime().Ticks.ToString();
            string hmac = CalculateHmac(data, hardwareId);
            
            string fileContent = $"{data}:{hmac}";
            // GetStoragePath runs inside the try here, so a folder that cannot be created is also
            // swallowed.
            File.WriteAllText(GetStoragePath(), fileContent);
        }
        catch
        {
            // Silently fail if disk is read-only or permissions issue
        }
    }

    /// <summary>
    /// Returns the Base64 of the HMAC-SHA256 of the UTF-8 data keyed by the UTF-8 key, which is 44
    /// characters for the 32-byte hash.
    /// </summary>
    private static string CalculateHmac(string data, string key)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
        return Convert.ToBase64String(hash);
    }
}
