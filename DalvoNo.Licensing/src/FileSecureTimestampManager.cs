/*
 * Keeps one last-known UTC time in a machine-wide file so later runs can detect a clock set
 * backwards. SaveTimestamp writes the tick count and an HMAC-SHA256 of it, keyed by the caller's
 * hardware ID, as "ticks:hmac". ReadAndVerifyTimestamp splits that text, recomputes the HMAC with
 * the same key and returns the time only on an exact match. Both methods take a named system-wide
 * mutex for up to two seconds before touching the file. A timeout, mismatch or error ends as null
 * or a skipped write, never an exception from inside the try.
 */
using System.Security.Cryptography;
using System.Text;
using DalvoNo.Licensing.Services;

namespace DalvoNo.Licensing;

public class FileSecureTimestampManager : ISecureTimestampManager
{
    // Global mutex ensures that only one instance (or any app using this library)
    // can read/write to the timestamp file at a time to prevent corruption.
    private static readonly Mutex _mutex = new(false, @"Global\{E389D22D-1437-4564-9477-9E4057A59620}-DalvoNo-Timestamp");

    private string GetStoragePath()
    {
        // Store in CommonApplicationData so it's machine-wide but hard to find/delete for non-admins.
        string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalvoNo");
        // CreateDirectory does nothing when the folder already exists, so calling it on every read
        // and write leaves existing data alone.
        Directory.CreateDirectory(appDataFolder);
        // Obfuscated filename
        return Path.Combine(appDataFolder, "sp_sys.dat");
    }

    public DateTime? ReadAndVerifyTimestamp(string hardwareId)
    {
        string filePath = GetStoragePath();
        // A missing file returns null without taking the mutex.
        if (!File.Exists(filePath)) return null;

        try
        {
            // A false return after two seconds skips the read and falls through to null.
            if (_mutex.WaitOne(TimeSpan.FromSeconds(2)))
            {
                try
                {
                    string rawData = File.ReadAllText(filePath);
                    string[] parts = rawData.Split(':');
                    // Base64 never contains ':', so a well-formed file splits into exactly two
                    // parts and anything else is rejected.
                    if (parts.Length != 2) return null;

                    string tsBase64 = parts[0];
                    string hmac = parts[1];

                    // Verify HMAC
                    string expectedHmac = CalculateHmac(tsBase64, hardwareId);
                    // The key is the hardware ID, so a file written under another ID fails here
                    // just like an edited one.
                    if (hmac != expectedHmac)
                    {
                        // Tampered file
                        return null; 
                    }

                    // Decode and parse ticks
                    if (long.TryParse(tsBase64, out long ticks))
                    {
                        // The ticks were written from a UTC value, so the result is marked Utc. A
                        // non-numeric first part falls through to null.
                        return new DateTime(ticks, DateTimeKind.Utc);
                    }
                }
                finally
                {
                    _mutex.ReleaseMutex();
                }
            }
        }
        catch (AbandonedMutexException)
        {
            // A process died holding the mutex. We can still acquire it or ignore.
            _mutex.ReleaseMutex();
        }
        catch (Exception)
        {
            // Ignore missing/corrupt file
        }

        return null;
    }

    public void SaveTimestamp(DateTime timestampToSave, string hardwareId)
    {
        string filePath = GetStoragePath();
        try
        {
            if (_mutex.WaitOne(TimeSpan.FromSeconds(2)))
            {
                try
                {
                    // ToUniversalTime converts Local and Unspecified kinds and leaves Utc
                    // unchanged, so the stored ticks are UTC.
                    string data = timestampToSave.ToUniversalTime().Ticks.ToString();
                    string hmac = CalculateHmac(data, hardwareId);
                    
                    string fileContent = $"{data}:{hmac}";
                    // WriteAllText replaces the whole file, so only the latest timestamp survives.
                    File.WriteAllText(filePath, fileContent);
                }
                finally
                {
                    _mutex.ReleaseMutex();
                }
            }
        }
        catch (AbandonedMutexException)
        {
            // WaitOne throws this when the previous holder exited without releasing, but the
            // calling thread still gains ownership, so it must release here. The save itself is
            // skipped.
            _mutex.ReleaseMutex();
        }
        catch (Exception)
        {
            // Fail silently, don't crash the main app over a timestamp save failure
        }
    }

    /// <summary>
    /// Returns the Base64 of the 32-byte HMAC-SHA256 of the UTF-8 data, keyed with the UTF-8 bytes
    /// of key.
    /// </summary>
    private string CalculateHmac(string data, string key)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
        return Convert.ToBase64String(hash);
    }
}
