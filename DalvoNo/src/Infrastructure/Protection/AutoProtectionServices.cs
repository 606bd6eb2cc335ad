/*
 * Installs a protected copy of the agent executable and moves the agent and statistics services
 * onto it. ExecuterAsync stops early for a non-administrator account or when protection is neither
 * enabled by setting nor already in place. Otherwise ServicesProteges.Decider picks a target
 * executable, possibly after an install through InstallationProtegee. The agent is then repointed
 * before the statistics service, old locations are purged, and statistics are restarted before the
 * agent. The static delegates are the only route to admin checks and service managers. Every exit
 * builds its result through Bilan, and all but the first two also record state through Constater.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DalvoNo.Infrastructure.Agent;
using DalvoNo.Infrastructure.Analytics;
using DalvoNo.Infrastructure.Database;
using DalvoNo.Infrastructure.Database.HorsSite;
using DalvoNo.Infrastructure.Installation;

namespace DalvoNo.Infrastructure.Protection;

/// <summary>
/// Auto-protection des services agent et statistiques : installe une copie protégée de leurs
/// exécutables et y repointe les services.
/// </summary>
public static class AutoProtectionServices
{
    /// <summary>
    /// Each delegate wraps one outside call; being internal and assignable, any of them can be
    /// replaced without changing ExecuterAsync, which only reaches the service managers through
    /// these fields.
    /// </summary>
    internal static Func<bool> EstAdministrateur = DossierSauvegardeVerrou.ProcessusAdministrateur;
    internal static Func<string?> ImageAgent = AgentServiceManager.GetInstalledExePath;
    internal static Func<string?> ImageStatistiques = AnalyticsServiceManager.GetInstalledExePath;
    internal static Func<string, Task<string?>> RepointerAgent = exe => AgentServiceManager.RepointerAsync(exe);
    internal static Func<string, Task<string?>> RepointerStatistiques = exe => AnalyticsServiceManager.RepointerAsync(exe);
    internal static Func<Task> RedemarrerStatistiques = () => AnalyticsServiceManager.RedemarrerAsync();
    /// <summary>
    /// Stop and start are awaited in sequence; if StopAsync throws, StartAsync is not attempted and
    /// the exception surfaces in ExecuterAsync's catch around the restart, where it is appended to
    /// the message.
    /// </summary>
    internal static Func<Task> RedemarrerAgent = async () =>
    {
        await AgentServiceManager.StopAsync().ConfigureAwait(false);
        await AgentServiceManager.StartAsync().ConfigureAwait(false);
    };

    /// <summary>
    /// Result of one run; the protection flags are computed from the final executable paths, not
    /// from what was attempted.
    /// </summary>
    public sealed class Issue
    {
        /// <summary>L'exécutable du service agent — <c>null</c> si aucun n'est installé.</summary>
        public string? ExeAgent { get; init; }
        public string? ExeStatistiques { get; init; }
        /// <summary>Vrai si le service agent tourne à partir d'une copie protégée.</summary>
        public bool AgentProtege { get; init; }
        public bool StatistiquesProtegees { get; init; }
        /// <summary>Vrai quand l'agent vient d'être repointé alors que ce processus est l'agent : l'appelant doit le relancer.</summary>
        public bool RedemarrageAgentRequis { get; init; }
        /// <summary>
        /// Bilan replaces this default with the list ExecuterAsync filled, so callers see every
        /// journal line added during the run.
        /// </summary>
        public List<string> Journal { get; init; } = new();
    }

    /// <param name="source">
    /// Dossier source de la copie à installer ; <c>null</c> → source enregistrée dans les réglages.
    /// </param>
    /// <param name="processusEstAgent">
    /// Vrai si ce processus est lui-même l'agent : il n'est alors pas redémarré ici, l'appelant
    /// doit se relancer.
    /// </param>
    public static async Task<Issue> ExecuterAsync(string? source, bool processusEstAgent)
    {
        // The journal and both current images are read before the try so that the outer catch can
        // still report them.
        var journal = new List<string>();
        // A failing lookup is treated like an uninstalled service, because Lire turns any
        // exception into null.
        var imageAgent = Lire(ImageAgent);
        var imageStats = Lire(ImageStatistiques);
        var profil = ServicesProteges.Profil;
        try
        {
            // This exit and the one for disabled protection below add a journal line but skip
            // Constater, so no state file is written for them.
            if (!EstAdministrateur())
            {
                journal.Add("protection des services : compte non administrateur — rien à faire.");
                return Bilan(imageAgent, imageStats, false, journal);
            }
            var config = ReglagesProteges.LireServices();
            // Work continues when the setting is explicitly true or when the agent already runs
            // from a protected copy; a null config counts as not enabled, so an already protected
            // machine is still maintained without a settings file.
            if (config?.ProtegerServices != true && !ServicesProteges.EstProtege(imageAgent))
            {
                journal.Add("protection des services : coupée par réglage (services.json → « ProtegerServices »: true pour l'activer).");
                return Bilan(imageAgent, imageStats, false, journal);
            }
            // An explicit source argument wins over the stored one.
            source ??= config?.Source;
            var manifeste = string.IsNullOrWhiteSpace(source) ? null : Path.Combine(source, "DalvoNo.Officine.Agent.exe");
            // The verifier runs only when the agent executable exists in the source folder;
            // otherwise Decider receives a null verdict.
            var verdict = manifeste != null && File.Exists(manifeste) ? InstallationProtegee.Verificateur(manifeste) : null;
            var planchers = InstallationProtegee.PlancherInstalle(profil);
            // Only the first protected location found is considered as an existing copy.
            var existante = InstallationProtegee.Emplacements(profil).FirstOrDefault();
            var imageExistante = existante != null ? Path.Combine(existante, profil.NomExe) : null;
            var decision = ServicesProteges.Decider(imageAgent, verdict, planchers, imageExistante);
            var cible = decision.ExeCible;
            var message = decision.Raison;

            // On a successful install the freshly installed executable becomes the target,
            // overriding Decider's choice.
            if (decision.Action == ServicesProteges.Action.Installer)
            {
                var installation = InstallationProtegee.Installer(
                    profil, source, planchers);
                if (installation.Installe)
                {
                    cible = installation.Exe;
                    message = installation.Message + " (" + decision.Raison + ")";
                }
                else
                {
                    message = "installation refusée : " + installation.Message;
                    // Un emplacement protégé existe, mais le service pointe ailleurs :
                    // reprendre celui-là plutôt que rien.
                    if (imageExistante != null && !ServicesProteges.MemeChemin(imageAgent, imageExistante))
                    {
                        cible = imageExistante;
                        message += " — repointage sur la copie protégée existante.";
                    }
                }
            }

            // No target means nothing to repoint: the state is recorded with the unchanged images
            // and the run ends.
            if (cible == null)
            {
                Constater(imageAgent, imageStats, message, journal);
                return Bilan(imageAgent, imageStats, false, journal);
            }

            // Settings are rewritten only when a source is known; both protection flags are
            // carried over from the read config and default to false when it was missing.
            if (!string.IsNullOrWhiteSpace(source))
                ReglagesProteges.EcrireServices(new ReglagesProteges.ConfigServices
                {
                    Source = source,
                    // Les autres réglages sont préservés.
                    ProtegerPostgres = config?.ProtegerPostgres ?? false,
                    ProtegerServices = config?.ProtegerServices ?? false,
                });

            // L'agent d'abord : c'est lui le service principal.
            var agentRepointe = false;
            // With no agent service registered there is nothing to repoint; the target is recorded
            // as its image so the result and state report the protected copy.
            if (imageAgent == null)
            {
                imageAgent = cible;
                message += " ; service agent à enregistrer sur la copie protégée.";
            }
            else if (!ServicesProteges.MemeChemin(imageAgent, cible))
            {
                // A non-null return is an error message. On failure the run stops before the
                // statistics service is touched, although the copy is already installed.
                var erreur = await RepointerAgent(cible).ConfigureAwait(false);
                if (erreur != null)
                {
                    // Copie en place mais service pas repointé.
                    Constater(imageAgent, imageStats, message + ", mais service agent NON repointé (" + erreur + ").", journal);
                    return Bilan(imageAgent, imageStats, false, journal);
                }
                agentRepointe = true;
                imageAgent = cible;
            }

            // Puis le service de statistiques, à côté de la copie de l'agent.
            var cibleStats = ServicesProteges.ExeStatistiquesACote(cible);
            var statsRepointees = false;
            if (imageStats == null && cibleStats != null)
                imageStats = cibleStats;
            else if (imageStats != null && cibleStats != null && !ServicesProteges.MemeChemin(imageStats, cibleStats))
            {
                // A failed statistics repoint is noted in the message but does not stop the run,
                // unlike a failed agent repoint.
                var erreur = await RepointerStatistiques(cibleStats).ConfigureAwait(false);
                if (erreur != null)
                    message += " ; service statistiques NON repointé (" + erreur + ")";
                else
                {
                    statsRepointees = true;
                    imageStats = cibleStats;
                }
            }

            // Ménage des anciens emplacements.
            var dossierCourant = processusEstAgent ? Path.GetDirectoryName(Environment.ProcessPath ?? "") : null;
            // The folder of this process (only when it is the agent), the target folder and the
            // statistics folder are handed to Purger together.
            InstallationProtegee.Purger(
                profil, [dossierCourant, Path.GetDirectoryName(cible), Path.GetDirectoryName(imageStats)]);

            // Les statistiques d'abord, puis l'agent.
            if (statsRepointees)
                try { await RedemarrerStatistiques().ConfigureAwait(false); }
                catch (Exception ex) { message += " ; relance des statistiques : " + ex.Message; }

            // Si ce processus est l'agent, c'est l'appelant qui le relance.
            var relanceRequise = false;
            // The agent is restarted only if it was actually repointed; when this process is the
            // agent, restarting would stop the caller, so the result asks it to relaunch instead.
            if (agentRepointe)
            {
                if (processusEstAgent)
                    relanceRequise = true;
                else
                    try { await RedemarrerAgent().ConfigureAwait(false); }
                    catch (Exception ex) { message += " ; relance de l'agent : " + ex.Message; }
            }

            Constater(imageAgent, imageStats, message + (relanceRequise ? " ; l'agent se relance sur la copie protégée." : ""), journal);
            return Bilan(imageAgent, imageStats, relanceRequise, journal);
        }
        catch (Exception ex)
        {
            // Any unexpected failure still produces a result and a state record built from
            // whatever images were known at that point.
            Constater(imageAgent, imageStats, $"erreur ({ex.GetType().Name} : {ex.Message}).", journal);
            return Bilan(imageAgent, imageStats, false, journal);
        }
    }

    static string? Lire(Func<string?> lecture)
    {
        try { return lecture(); }
        catch { return null; }
    }

    /// <summary>
    /// Protection is re-evaluated with EstProtege on the final paths, so a service left on its old
    /// path after a refused install is reported as unprotected.
    /// </summary>
    static Issue Bilan(string? imageAgent, string? imageStats, bool relance, List<string> journal) => new()
    {
        ExeAgent = imageAgent,
        ExeStatistiques = imageStats,
        AgentProtege = imageAgent != null && ServicesProteges.EstProtege(imageAgent),
        StatistiquesProtegees = imageStats != null && ServicesProteges.EstProtege(imageStats),
        RedemarrageAgentRequis = relance,
        Journal = journal,
    };

    /// <summary>Consigne le message au journal et écrit l'état des services.</summary>
    static void Constater(string? imageAgent, string? imageStats, string message, List<string> journal)
    {
        journal.Add("protection des services : " + message);
        try
        {
            // The previous state is read only to carry over the Postgres fields, which this class
            // never computes; any failure while reading or writing is swallowed so the journal is
            // still returned.
            var precedent = ReglagesProteges.LireEtatServices();
            ReglagesProteges.EcrireEtatServices(new ReglagesProteges.EtatServices
            {
                Le = DateTime.Now,
                Agent = imageAgent == null
                    ? null
                    : new ReglagesProteges.EtatService { Protege = ServicesProteges.EstProtege(imageAgent), Exe = imageAgent },
                Statistiques = imageStats == null
                    ? null
                    : new ReglagesProteges.EtatService { Protege = ServicesProteges.EstProtege(imageStats), Exe = imageStats },
                Postgres = precedent?.Postgres,        // conservé de l'état précédent
                Message = message,
                MessagePostgres = precedent?.MessagePostgres,
            });
        }
        catch { }
    }
}
