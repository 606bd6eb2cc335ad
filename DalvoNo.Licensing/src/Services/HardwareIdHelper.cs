/*
 * Turns an arbitrary identifier into a stable SHA-256 fingerprint that binds licenses and
 * timestamps to a machine.
 */
using System.Security.Cryptography;
using System.Text;

namespace DalvoNo.Licensing.Services;

public static class HardwareIdHelper
{
    /// <summary>
    /// Hashes the given input string using SHA-256 for cross-platform consistency.
    /// </summary>
    public static string GetHashedString(string input)
    {
        // Null or empty input gives an empty string rather than the hash of nothing.
        if (string.IsNullOrEmpty(input)) return string.Empty;

        using var sha256 = SHA256.Create();
        byte[] inputBytes = Encoding.UTF8.GetBytes(input);
        byte[] hashBytes = sha256.ComputeHash(inputBytes);

        StringBuilder builder = new StringBuilder();
        foreach (byte b in hashBytes)
        {
            // "x2" writes two lowercase hex digits per byte (10 becomes "0a"), so a hashed result
            // is always 64 characters.
            builder.Append(b.ToString("x2"));
        }
        return builder.ToString();
    }
}
