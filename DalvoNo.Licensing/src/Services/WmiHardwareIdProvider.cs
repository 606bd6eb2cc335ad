/*
 * Reads a disk serial number through WMI on Windows to serve as the raw machine identifier, or
 * returns an empty string when none is found.
 */
using System.Management;

namespace DalvoNo.Licensing.Services;

public class WmiHardwareIdProvider : IHardwareIdProvider
{
    public string GetHardwareId()
    {
        // Uses the Serial Number of the first non-USB disk drive.
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive WHERE InterfaceType != 'USB'");
            var drives = searcher.Get();
            // The first drive in WMI's enumeration order with a non-blank serial wins, and drives
            // with a null or blank serial are skipped.
            if (drives.Count > 0)
            {
                foreach (var drive in drives)
                {
                    string? serial = drive["SerialNumber"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(serial))
                    {
                        // Inner spaces are removed and Trim then strips other surrounding
                        // whitespace, so the same disk always yields the same text.
                        return serial.Replace(" ", "").Trim();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are only written to the console, and the caller receives an empty string.
            Console.WriteLine($"Error getting Hardware ID: {ex.Message}");
        }

        return string.Empty;
    }
}
