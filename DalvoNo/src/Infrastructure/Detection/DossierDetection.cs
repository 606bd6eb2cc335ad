using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text;

namespace DalvoNo.Infrastructure.Detection;

/// <summary>
/// Accès au <b>dossier d'état</b> de la détection (sous-dossier <c>detection</c> du dossier des
/// réglages protégés) : état, incident courant, incidents clos et journal.
/// </summary>
public static class DossierDetection
{
    /// <summary>
    /// Redirection <b>de test uniquement</b> : quand renseignée, elle remplace le dossier par défaut
    /// et la protection du dossier n'est pas appliquée.
    /// </summary>
    internal static string DossierDeTest;

    public const string NomEtat = "etat.json";
    public const string NomIncident = "incident.json";
    public const string NomJournal = "detection.log";

    /// <summary>Au-delà, le journal est coupé de moitié (les lignes récentes sont conservées).</summary>
    public const long TailleMaxJournal = 512L * 1024;

    /// <summary>Délai de clôture automatique d'un incident sans signe nouveau.</summary>
    public static readonly TimeSpan ClotureAutomatique = TimeSpan.FromHours(48);

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    /// <summary>
    /// One lock for every file in the state folder, shared by writes, closing and the log.
    /// </summary>
    private static readonly object Verrou = new();

    /// <summary>Dossier d'état : <c>detection</c> sous le dossier des réglages protégés.</summary>
    public static string Dossier => DossierDeTest ?? Path.Combine(Infrastructure.Protection.ReglagesProteges.Dossier, "detection");

    /// <summary>Crée le dossier si besoin ; en administrateur, protège d'abord le dossier des réglages.</summary>
    public static void Assurer()
    {
        // Under test redirection the protected folder is neither protected nor required.
        if (DossierDeTest == null && Database.HorsSite.DossierSauvegardeVerrou.ProcessusAdministrateur())
        {
            try { Protection.InstallationWorkerProtegee.AssurerDossierProtege(Infrastructure.Protection.ReglagesProteges.Dossier); } catch { }
        }
        Directory.CreateDirectory(Dossier);
    }

    public static EtatDetection LireEtat() => Lire<EtatDetection>(NomEtat);

    public static void EcrireEtat(EtatDetection etat) => Ecrire(NomEtat, etat);

    public static IncidentDetection LireIncident() => Lire<IncidentDetection>(NomIncident);

    public static void EcrireIncident(IncidentDetection incident) => Ecrire(NomIncident, incident);

    /// <summary>
    /// Indique si un incident ouvert est enregistré, sans modifier l'état.
    /// </summary>
    public static bool IncidentOuvert() { try { return LireIncident()?.EstOuvert == true; } catch { return false; } }

    /// <summary>
    /// Clôt l'incident : date et motif consignés, archivé en <c>incident-clos-*.json</c> (les 10 plus
    /// récents conservés) puis retiré du dossier.
    /// </summary>
    public static void CloreIncident(IncidentDetection incident, DateTime maintenant, string motif)
    {
        if (incident == null) return;
        // The date and reason are set on the caller's object even when the archive write fails.
        incident.ClosLe = maintenant;
        incident.MotifCloture = motif;
        lock (Verrou)
        {
            try
            {
                // Archived before the current file is deleted, so a failed write leaves
                // incident.json in place and the incident still open on disk.
                File.WriteAllText(
                    Path.Combine(Dossier, $"incident-clos-{maintenant:yyyyMMdd-HHmmss}.json"),
                    JsonSerializer.Serialize(incident, Options));
                var courant = Path.Combine(Dossier, NomIncident);
                if (File.Exists(courant)) File.Delete(courant);

                var archives = new DirectoryInfo(Dossier).GetFiles("incident-clos-*.json");
                // Names carry yyyyMMdd-HHmmss, so ordinal descending order is newest first; from
                // index 10 on, files are deleted.
                Array.Sort(archives, (a, b) => string.CompareOrdinal(b.Name, a.Name));
                for (var i = 10; i < archives.Length; i++) try { archives[i].Delete(); } catch { }
            }
            catch { /* clôture best-effort */ }
        }
        Journaliser("Incident " + incident.Id + " clos : " + motif);
    }

    /// <summary>
    /// Journal du dossier d'état (une ligne horodatée par message).
    /// </summary>
    public static void Journaliser(string message)
    {
        try
        {
            lock (Verrou)
            {
                Directory.CreateDirectory(Dossier);
                var chemin = Path.Combine(Dossier, NomJournal);
                // Log timestamps use the system clock, not the service's injectable clock.
                File.AppendAllText(chemin, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}", Encoding.UTF8);

                var infos = new FileInfo(chemin);
                if (infos.Length > TailleMaxJournal)
                {
                    // Coupe par moitiés, récent conservé, sur la prochaine fin de ligne.
                    var bytes = File.ReadAllBytes(chemin);
                    // Example: 600 KB file gives debut 300 KB; the search starts at 300 KB and
                    // keeps from the next newline, about the latest 300 KB, whole lines only.
                    var debut = bytes.Length / 2;
                    var sep = Array.IndexOf(bytes, (byte)0x0A, bytes.Length - debut);
                    // Without a later newline, the cut is at the byte midpoint.
                    sep = sep < 0 ? bytes.Length - debut : sep + 1;
                    File.WriteAllBytes(chemin, bytes[sep..]);
                }
            }
        }
        catch { /* journal best-effort */ }
    }

    private static T Lire<T>(string nom) where T : class
    {
        try
        {
            var chemin = Path.Combine(Dossier, nom);
            // A missing, unreadable or malformed file gives null rather than an exception.
            return !File.Exists(chemin) ? null : JsonSerializer.Deserialize<T>(File.ReadAllText(chemin));
        }
        catch { return null; }
    }

    private static void Ecrire<T>(string nom, T valeur)
    {
        lock (Verrou)
        {
            Directory.CreateDirectory(Dossier);
            var chemin = Path.Combine(Dossier, nom);
            var temp = chemin + ".tmp";
            // Written to a temp file then moved over the target, so a reader never sees a
            // half-written JSON.
            File.WriteAllText(temp, JsonSerializer.Serialize(valeur, Options));
            File.Move(temp, chemin, overwrite: true);
        }
    }
}
