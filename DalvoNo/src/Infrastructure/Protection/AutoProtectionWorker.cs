/*
 * Installs a protected copy of the backup worker and points the scheduled backup task at it.
 * ExecuterAsync takes its source from the worker's current folder, or from the stored source when
 * the worker already runs protected. In that case only a worker that passes the verifier, is
 * pinned and carries a timestamp newer than the installed floor is installed. After installing, it
 * writes the protected config, copies user settings only if none exist, repoints the task, purges
 * folders and records the outcome with Constat. Every path returns the same pg folder computed at
 * entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DalvoNo.Infrastructure.Database;
using DalvoNo.Infrastructure.Database.HorsSite;
using DalvoNo.Infrastructure.Installation;
using DalvoNo.Models;

namespace DalvoNo.Infrastructure.Protection;

/// <summary>
/// Auto-protection du worker de sauvegarde : installe une copie protégée du worker et y repointe
/// la tâche planifiée.
/// </summary>
public static class AutoProtectionWorker
{
    /// <summary>
    /// Assignable delegates, so the task repointing and the admin check can be replaced without
    /// changing ExecuterAsync.
    /// </summary>
    internal static Func<string, Task<string?>> Repointer = exe => BackupTaskScheduler.RepointAsync(exe);
    internal static Func<bool> EstAdministrateur = DossierSauvegardeVerrou.ProcessusAdministrateur;

    /// <summary>
    /// PgBinProtege is the pg folder next to the running worker, set only when that worker is
    /// protected and pg_dump.exe is present there; it never describes the newly installed copy.
    /// </summary>
    public sealed record Issue(string? PgBinProtege, List<string> Journal);

    /// <summary>
    /// Installe le worker depuis son dossier courant (ou, s'il est déjà protégé, depuis la source
    /// enregistrée) dans l'emplacement protégé, puis repointe la tâche.
    /// <paramref name="reglagesUtilisateur"/> n'est lu que si aucun réglage protégé n'existe encore.
    /// </summary>
    public static async Task<Issue> ExecuterAsync(
        string exeCourant, ReglagesProteges.ConfigWorker? config, Func<BackupSettings?> reglagesUtilisateur)
    {
        var journal = new List<string>();
        var dossierCourant = Path.GetDirectoryName(exeCourant)!;
        var protege = InstallationWorkerProtegee.EstProtege(exeCourant);
        // Computed before the try so that every return, including the error one, reports it.
        var pgCourant = protege && File.Exists(Path.Combine(dossierCourant, "pg", "pg_dump.exe"))
            ? Path.Combine(dossierCourant, "pg")
            : null;

        try
        {
            if (!EstAdministrateur())
            {
                journal.Add("auto-protection : compte non administrateur — rien à faire.");
                return new Issue(pgCourant, journal);
            }

            // Déjà protégé : la source est celle enregistrée à l'installation.
            var source = protege ? config?.Source : dossierCourant;
            // The stored source can differ from the install source: a worker running from X\v2
            // installs from X\v2 but stores X\current\BackupService when that folder contains the
            // worker.
            var sourceEnregistree = source;
            if (!protege)
            {
                // Ancien dossier de livraison : enregistré comme source s'il contient le worker.
                var ancienDossier = Path.Combine(Path.GetDirectoryName(dossierCourant) ?? "", "current", "BackupService");
                if (File.Exists(Path.Combine(ancienDossier, "DalvoNo.BackupService.exe")))
                    sourceEnregistree = ancienDossier;
            }
            // No usable source is not an error: a protected worker is reported up to date, an
            // unprotected one as having nothing to install.
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(Path.Combine(source, "DalvoNo.BackupService.exe")))
            {
                Constat(protege, exeCourant, protege
                    ? "à jour (aucune source de mise à jour)."
                    : "aucune source à installer.", journal);
                return new Issue(pgCourant, journal);
            }

            var plancher = InstallationWorkerProtegee.PlancherInstalle();
            // Déjà protégé : n'installer qu'un worker signé, horodaté et plus récent que l'installé.
            if (protege)
            {
                var verdictWorker = InstallationWorkerProtegee.Verificateur(
                    Path.Combine(source, "DalvoNo.BackupService.exe"));
                // A timestamp is required; it must be strictly later than the floor, or any
                // timestamp is enough when no floor exists.
                var plusRecent = verdictWorker.Horodatage != null
                    && (plancher == null || verdictWorker.Horodatage > plancher);
                if (!verdictWorker.Accepte || !verdictWorker.SoldavoEpingle || !plusRecent)
                {
                    // Up to date only when the worker is accepted and its timestamp is at or below
                    // the floor; every other refusal is reported with a reason.
                    var aJour = verdictWorker.Accepte
                        && verdictWorker.Horodatage != null && plancher != null
                        && verdictWorker.Horodatage <= plancher;
                    var raisonRefus = verdictWorker.Accepte
                        ? "pas signé Soldavo avec horodatage"
                        : verdictWorker.Raison;
                    Constat(protege, exeCourant, aJour
                        ? "à jour."
                        : $"mise à jour ignorée : worker livré refusé ({raisonRefus}).", journal);
                    return new Issue(pgCourant, journal);
                }
            }

            // The floor is passed only for an update of an already protected worker; a first
            // install gets null.
            var installation = InstallationWorkerProtegee.Installer(
                source, config?.PgBin, protege ? plancher : null);
            if (!installation.Installe)
            {
                Constat(protege, exeCourant, "protection impossible : " + installation.Message, journal);
                return new Issue(pgCourant, journal);
            }
            // The config is written before the task is repointed, carrying the Postgres fields
            // from the incoming config and storing sourceEnregistree as the source.
            ReglagesProteges.EcrireConfig(new ReglagesProteges.ConfigWorker
            {
                PgBin = config?.PgBin,
                PgData = config?.PgData,
                PgPort = config?.PgPort,
                Source = sourceEnregistree,
            });

            // Les réglages utilisateur ne sont recopiés que s'ils manquent.
            if (ReglagesProteges.LireReglages() == null && reglagesUtilisateur?.Invoke() is { } reglages)
                ReglagesProteges.EcrireReglages(reglages);

            // A non-null return is an error message; the copy stays installed but the task still
            // points elsewhere.
            var erreur = await Repointer(installation.Exe).ConfigureAwait(false);
            if (erreur != null)
            {
                Constat(protege, exeCourant, installation.Message + ", mais tâche NON repointée (" + erreur + ").", journal);
                return new Issue(pgCourant, journal);
            }

            // The current folder is listed only when it was already protected; the new install
            // folder is always listed.
            InstallationWorkerProtegee.Purger([protege ? dossierCourant : null, Path.GetDirectoryName(installation.Exe)]);
            // The outcome is recorded against the new executable as protected, since the task now
            // points at it.
            Constat(true, installation.Exe, installation.Message + " ; la tâche la lancera au prochain passage.", journal);
            return new Issue(pgCourant, journal);
        }
        catch (Exception ex)
        {
            Constat(protege, exeCourant, $"erreur ({ex.GetType().Name} : {ex.Message}).", journal);
            return new Issue(pgCourant, journal);
        }
    }

    /// <summary>Consigne le message au journal et écrit l'état de l'auto-protection.</summary>
    static void Constat(bool protege, string exe, string message, List<string> journal)
    {
        // The journal line is added first so that it survives even if writing the state file
        // fails, which is silently ignored.
        journal.Add("auto-protection : " + message);
        try
        {
            ReglagesProteges.EcrireEtat(new ReglagesProteges.EtatAutoProtection
            {
                Le = DateTime.Now, Protege = protege, Exe = exe, Message = message,
            });
        }
        catch { }
    }
}
