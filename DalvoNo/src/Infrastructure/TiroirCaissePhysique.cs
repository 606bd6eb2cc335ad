using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DalvoNo.Infrastructure;

/// <summary>
/// Ouvre le tiroir-caisse en envoyant une impulsion sur les ports série du poste.
/// </summary>
public static class TiroirCaissePhysique
{
    // Octet envoyé pour déclencher l'ouverture.
    private static readonly byte[] Impulsion = [7];

    /// <summary>
    /// Envoie l'impulsion sur tous les ports COM candidats en parallèle ;
    /// vrai si au moins un envoi a réussi.
    /// </summary>
    public static bool Ouvrir()
    {
        // Every candidate port gets the pulse, since nothing here tells which port the drawer is
        // on.
        var ports = PortsCandidats();
        if (ports.Length == 0)
        {
            System.Diagnostics.Trace.TraceWarning("Tiroir-caisse : aucun port COM détecté (pilote USB-série installé ?).");
            return false;
        }
        // One slot per port, so the parallel writes never share an index.
        var resultats = new bool[ports.Length];
        Parallel.For(0, ports.Length, i => resultats[i] = Envoyer(ports[i]));
        return resultats.Any(r => r);
    }

    private static bool Envoyer(string port)
    {
        try
        {
            // Timeouts are set to one second so that a stuck port cannot block its Parallel.For
            // branch indefinitely.
            using var serie = new SerialPort(port) { WriteTimeout = 1000, ReadTimeout = 1000 };
            serie.Open();
            serie.Write(Impulsion, 0, Impulsion.Length);
            return true;
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning($"Tiroir-caisse : {port} inutilisable — {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Les ports série listés dans <c>HARDWARE\DEVICEMAP\SERIALCOMM</c>, hors modems Bluetooth ;
    /// repli sur <c>SerialPort.GetPortNames()</c>.
    /// </summary>
    private static string[] PortsCandidats()
    {
        try
        {
            // Each value in this key is a device name and its data is the COM port name, e.g.
            // "COM3".
            using var carte = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (carte is not null)
            {
                // Les modems Bluetooth sont écartés.
                return carte.GetValueNames()
                    .Where(nom => !nom.Contains("BthModem", System.StringComparison.OrdinalIgnoreCase))
                    .Select(nom => carte.GetValue(nom) as string)
                    .Where(port => !string.IsNullOrWhiteSpace(port))
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .ToArray()!;
            }
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning($"Tiroir-caisse : lecture de SERIALCOMM impossible — {ex.Message}");
        }
        // Also reached when the key exists but the read throws; an empty key gives an empty array,
        // not this fallback.
        return SerialPort.GetPortNames(); // repli si la clé est absente ou illisible
    }
}
