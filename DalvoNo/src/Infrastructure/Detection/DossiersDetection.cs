using System.IO;
using System.Diagnostics;

namespace DalvoNo.Infrastructure.Detection;

/// <summary>Plan de surveillance résolu (testable sans dépendre de l'état réel du poste).</summary>
public sealed class PlanSurveillance
{
    public List<string> Dossiers { get; } = new();
    public List<string> Exclus { get; } = new();
}

/// <summary>
/// Résolution des dossiers confiés : les sauvegardes, les Documents publics, le dossier parent de la
/// base PostgreSQL et le dossier CHIFA. Le dossier de la base et les clusters PostgreSQL trouvés sous
/// un dossier surveillé sont exclus, chemin par chemin.
/// </summary>
public static class DossiersDetection
{
    /// <summary>Plan pour le démarrage normal : réglages de sauvegarde, Documents publics, base locale, CHIFA.</summary>
    public static PlanSurveillance Resoudre()
    {
        string dossierSauvegarde = null, dataDir = null, chifa = null;
        // Each source is tried on its own: a failure leaves that folder null and the plan is built
        // from the rest.
        try { dossierSauvegarde = (Infrastructure.Protection.ReglagesProteges.LireReglages() ?? Setup.BackupSettingsService.Load())?.BackupFolderPath; } catch { }
        try { dataDir = new Database.EmbeddedPostgresService().DataDir; } catch { }
        try { chifa = TrouverDossierChifa(); } catch { }
        string documents = null;
        try { documents = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments); } catch { }
        return Composer(dossierSauvegarde, documents, dataDir, chifa, Directory.Exists, TrouverClustersPostgres);
    }

    /// <summary>Composition pure (testable sans dépendre de l'état réel du poste).</summary>
    /// <param name="clustersSous">Clusters PostgreSQL imbriqués dans un dossier surveillé (cf. <see cref="TrouverClustersPostgres"/>) — exclus chemin par chemin.</param>
    public static PlanSurveillance Composer(string dossierSauvegarde, string documentsPublics, string dataDir,
                                            string dossierChifa, Func<string, bool> existe,
                                            Func<string, IEnumerable<string>> clustersSous)
    {
        var plan = new PlanSurveillance();
        var candidats = new List<string>();
        if (!string.IsNullOrWhiteSpace(dossierSauvegarde)) candidats.Add(dossierSauvegarde);
        if (!string.IsNullOrWhiteSpace(documentsPublics)) candidats.Add(documentsPublics);
        if (!string.IsNullOrWhiteSpace(dataDir))
        {
            // The database folder itself is excluded because its constant writes would look like
            // an attack; its parent is watched instead.
            plan.Exclus.Add(Normaliser(dataDir)); // dossier de la base : exclu, son dossier parent est surveillé
            var parent = Path.GetDirectoryName(Normaliser(dataDir));
            // A data folder at a drive root has no parent; then nothing is added.
            if (!string.IsNullOrWhiteSpace(parent)) candidats.Add(parent);
        }
        if (!string.IsNullOrWhiteSpace(dossierChifa)) candidats.Add(dossierChifa);

        foreach (var candidat in candidats)
        {
            var d = Normaliser(candidat);
            // Missing folders and case-insensitive duplicates are skipped, so the first candidate
            // wins; for example Documents equal to the backup folder is watched once.
            if (!existe(d) || plan.Dossiers.Any(p => string.Equals(p, d, StringComparison.OrdinalIgnoreCase))) continue;
            plan.Dossiers.Add(d);
            // Clusters PostgreSQL imbriqués : exclus CHEMIN PAR CHEMIN, le reste du dossier reste surveillé.
            foreach (var cluster in (clustersSous?.Invoke(d) ?? Enumerable.Empty<string>()))
            {
                var normalise = Normaliser(cluster);
                // Clusters are deduplicated case-insensitively, since several candidates may find
                // the same one.
                if (!plan.Exclus.Any(x => string.Equals(x, normalise, StringComparison.OrdinalIgnoreCase)))
                    plan.Exclus.Add(normalise);
            }
        }
        return plan;
    }

    /// <summary>
    /// Racines distinctes : une racine dont un dossier parent figure déjà n'apporte rien.
    /// </summary>
    public static IEnumerable<string> Racines(IEnumerable<string> dossiers)
    {
        var liste = dossiers.Select(Normaliser).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A folder is dropped only when another is its parent with a separator, e.g. C:\A drops
        // C:\A\B but not C:\AB.
        return liste.Where(d => !liste.Any(autre => autre.Length < d.Length &&
                                                   d.StartsWith(autre + "\\", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Normalisation simple d'un chemin (extrémités, séparateurs) sans toucher à la casse (un chemin Windows est insensible à la casse).</summary>
    public static string Normaliser(string chemin)
    {
        var c = (chemin ?? "").Trim().Replace('/', '\\');
        // "C:\Data\" becomes "C:\Data"; a path of three characters or fewer such as "C:\" keeps
        // its trailing separator so it stays a drive root.
        return c.Length <= 3 ? c : c.TrimEnd('\\'); // ne jamais couper "C:\"
    }

    /// <summary>Dossier de l'installation CHIFA — null s'il est introuvable.</summary>
    public static string TrouverDossierChifa()
    {
        // 1) le processus en cours : c'est l'emplacement réel, peu importe le lecteur.
        try
        {
            foreach (var p in Process.GetProcessesByName("CHIFA_OFFICINE"))
            {
                // Every process object is disposed, including those whose module cannot be read.
                using (p)
                {
                    try { if (p.MainModule?.FileName is { } f && !string.IsNullOrWhiteSpace(f)) return Path.GetDirectoryName(f); }
                    catch { /* processus élevé : pas de chemin lisible */ }
                }
            }
        }
        catch { }

        // 2) candidats standard : racine de chaque disque local, puis Program Files.
        var candidats = new List<string>();
        try
        {
            foreach (var lecteur in DriveInfo.GetDrives().Where(l => l.DriveType == DriveType.Fixed))
                candidats.Add(Path.Combine(lecteur.RootDirectory.FullName, "CHIFA_OFFICINE"));
        }
        catch { }
        foreach (var special in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            try { candidats.Add(Path.Combine(Environment.GetFolderPath(special), "CHIFA_OFFICINE")); } catch { }
        }
        // The first candidate holding the executable or merely existing wins, in the order drives
        // then Program Files.
        return candidats.FirstOrDefault(c => File.Exists(Path.Combine(c, CHIFA_EXE)) || Directory.Exists(c));
    }
    private const string CHIFA_EXE = "CHIFA_OFFICINE.exe";

    /// <summary>
    /// Clusters PostgreSQL sous un dossier : ses enfants immédiats portant un PG_VERSION, sinon
    /// les enfants de ceux-ci qui en portent un.
    /// </summary>
    public static IEnumerable<string> TrouverClustersPostgres(string dossier)
    {
        var clusters = new List<string>();
        try
        {
            foreach (var candidat in Directory.EnumerateDirectories(dossier))
            {
                // A folder with PG_VERSION is a cluster; its children are not searched.
                if (File.Exists(Path.Combine(candidat, "PG_VERSION"))) { clusters.Add(candidat); continue; }
                // An unreadable child folder is skipped without stopping the search of the others.
                try
                {
                    foreach (var enfant in Directory.EnumerateDirectories(candidat))
                        if (File.Exists(Path.Combine(enfant, "PG_VERSION"))) clusters.Add(enfant);
                }
                catch { }
            }
        }
        catch { }
        return clusters;
    }
}
