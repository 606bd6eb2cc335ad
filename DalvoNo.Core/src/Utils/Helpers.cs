/*
 * Supplies a cached machine identifier, a lister of event subscribers and a percentage parser. The
 * identifier is computed once, when the class is initialized. It is the serial number of the
 * physical disk holding the entry assembly, else the EmpreintePosteProvider hardware ID, else the
 * application folder joined to the machine name. EventSubscribers uses reflection to read an
 * event's backing field and return its attached delegates.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text.RegularExpressions;
using DalvoNo.Core.Licensing;

namespace DalvoNo.Core.Utils;

public static class Helpers
{
    public static string NumeroSerieDisque => _numeroSerieDisque;

    private static readonly string _numeroSerieDisque = GetHarwareId();

    private static string GetHarwareId()
    {
        try
        {
            var diskSerial = GetHardDriveSerialNumber();
            if (!string.IsNullOrWhiteSpace(diskSerial))
            {
                return diskSerial;
            }
        }
        catch
        {
            // Fallback below
        }

        // Reached when the disk lookup throws or yields blank text; unlike that check, a
        // whitespace-only ID is accepted here.
        var hardwareId = new EmpreintePosteProvider().GetHardwareId();
        if (hardwareId.Length > 0)
        {
            return hardwareId;
        }

        // For example, base directory "C:\App\" and machine "PC01" give "C:\App\PC01", so this ID
        // changes if the application is moved.
        return AppContext.BaseDirectory + Environment.MachineName;
    }

    public static string GetHardDriveSerialNumber()
    {
        // Takes the drive prefix of the entry assembly's path, such as "C:"; if any step below
        // finds no match, the member call after it throws.
        var drive = Assembly.GetEntryAssembly().Location.Substring(0, 2);

        var moSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk");
        var details = moSearcher.Get()
            .OfType<dynamic>()
            .Where(mo => mo.GetPropertyValue("DeviceID").Contains(drive))
            .FirstOrDefault()
            .GetPropertyValue("Caption");

        var mos = new ManagementObjectSearcher("Select * from Win32_DiskDrive");
        string driveInfo = mos.Get()
            .OfType<dynamic>()
            .Where(mo => mo.GetPropertyValue("DeviceID") == details)
            .FirstOrDefault()
            .GetPropertyValue("Caption");

        // Takes the literal "Disk #" match from the drive caption and strips dashes, backslashes
        // and spaces, leaving "Disk#" to match against disk drive names.
        string strDriveVol = Regex.Matches(driveInfo, "Disk #")
            .OfType<dynamic>()
            .FirstOrDefault()
            .ToString()
            .Replace("-", "")
            .Replace("\\", "")
            .Replace(" ", "");

        return
            new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive")
                .Get()
                .OfType<ManagementObject>()
                .Where(mo => mo.ToString().Contains(strDriveVol))
                .FirstOrDefault()[
                    "SerialNumber"].ToString().Trim();
    }

    public static string GetPCName()
    {
        return Environment.MachineName;
    }


    public static Delegate[] EventSubscribers(object obj, string eventName)
    {
        if (obj == null) return [];

        if (string.IsNullOrEmpty(eventName))
        {
            throw new ArgumentNullException(nameof(eventName));
        }

        var eventInfo = obj.GetType().GetEvent(eventName,
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        if (eventInfo == null)
        {
            return [];
        }

        // Looks for a field named like the event, then for one with an "Event" suffix, searching
        // the declaring type and its base types.
        var eventField = FindEventField(eventInfo.DeclaringType, eventName)
                         ?? FindEventField(eventInfo.DeclaringType, $"{eventName}Event");
        if (eventField != null)
        {
            // With no handlers attached the field holds null, which gives an empty array.
            return (eventField.GetValue(obj) is not MulticastDelegate eventDelegate)
                ? []
                : eventDelegate.GetInvocationList();
        }

        return [];
    }

    private static FieldInfo FindEventField(Type? type, string fieldName)
    {
        // DeclaredOnly limits each lookup to one level of the hierarchy, so private fields of base
        // types are found while climbing.
        for (var t = type; t != null; t = t.BaseType)
        {
            var fieldInfo = t.GetField(fieldName,
                BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            if (fieldInfo != null)
            {
                return fieldInfo;
            }
        }

        return null;
    }

    public static bool TryParsePercentage(this string percentageString, out decimal result)
    {
        result = default;

        if (string.IsNullOrWhiteSpace(percentageString))
        {
            return false;
        }

        if (decimal.TryParse(percentageString.Trim().TrimEnd('%'), out decimal value))
        {
            // For example, " 19% " trims to "19" and gives 0.19; the parse uses the current
            // culture.
            result = value / 100;
            return true;
        }

        return false;
    }

}
