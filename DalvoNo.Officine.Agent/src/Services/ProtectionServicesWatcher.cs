using DalvoNo.Infrastructure.Protection;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>Tourne dans le service d'agent : une passe de protection s'exécute régulièrement et à chaque
/// promotion d'une version dans <c>current\</c> — une version qui arrive pendant que l'agent tourne est ainsi
/// protégée dans l'instant, pas au prochain démarrage.</summary>
public class ProtectionServicesWatcher(IHostApplicationLifetime vie, ILogger<ProtectionServicesWatcher> logger) : BackgroundService
{
    private static readonly TimeSpan Intervalle = TimeSpan.FromHours(6);

    /// <summary>Délai de calme attendu après un changement de <c>current\</c> avant la passe suivante : tant que
    /// des changements arrivent dans ce délai, on continue d'attendre.</summary>
    private static readonly TimeSpan Accalmie = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Starts at zero with no practical ceiling, so every file event adds a count and a burst of
    /// events never throws SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _reveil = new(0, int.MaxValue);
    private FileSystemWatcher? _surveillance;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Le temps que le démarrage du service se pose.
            await Task.Delay(TimeSpan.FromSeconds(45), stoppingToken);
            Surveiller();
            // After each pass, wait up to six hours or until current\ changes; a change then
            // drains the semaphore until 30 seconds pass with no new event, so a promotion that
            // fires many events triggers one pass.
            while (!stoppingToken.IsCancellationRequested)
            {
                if (await PasseAsync(stoppingToken))
                {
                    return;     // relance en cours ou arrêt demandé : l'agent s'arrête
                }
                if (await _reveil.WaitAsync(Intervalle, stoppingToken))
                {
                    // current\ a bougé : on laisse reposer la promotion avant de comparer.
                    while (await _reveil.WaitAsync(Accalmie, stoppingToken))
                    {
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // arrêt normal
        }
    }

    /// <summary>Une passe de protection. Quand elle demande un redémarrage de l'agent, l'aide de relance le remet
    /// en route sur l'exe indiqué et l'agent s'arrête. <c>true</c> quand l'agent doit s'arrêter.</summary>
    private async Task<bool> PasseAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Pass the result of Source(), which may be null when neither current\ nor a persisted
            // source is available.
            var issue = await AutoProtectionServices.ExecuterAsync(Source(), true);
            foreach (var ligne in issue.Journal)
            {
                logger.LogInformation("{Message}", ligne);
            }
            if (!issue.RedemarrageAgentRequis || issue.ExeAgent is null)
            {
                return false;
            }
            // The agent stops only if the relaunch helper actually started; otherwise it keeps
            // running from its present location.
            if (!ServicesProteges.LancerAideRelance(issue.ExeAgent, "BrinoVangent"))
            {
                logger.LogWarning("Protection des services : l'aide de relance n'a pas pu être lancée — l'agent continue sur son emplacement actuel jusqu'au prochain redémarrage du service.");
                return false;
            }
            logger.LogInformation("Protection des services : relance sur {Exe}.", issue.ExeAgent);
            vie.StopApplication();
            return true;
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Protection des services : passe impossible.");
            return false;
        }
    }

    private static string? Source()
    {
        // Lancé depuis current\ : ce dossier est la source ; sinon on lit la source persistée.
        var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // For example, a base directory of C:\X\current\ is trimmed to C:\X\current, whose file
        // name "current" matches case-insensitively.
        if (string.Equals(Path.GetFileName(baseDir), "current", StringComparison.OrdinalIgnoreCase))
        {
            return baseDir;
        }
        return ReglagesProteges.LireServices()?.Source;
    }

    /// <summary>Réveille la boucle quand <c>current\</c> est créé, modifié ou renommé. Sans source ou sans dossier
    /// parent, ou en cas d'échec, seule la passe périodique opère.</summary>
    private void Surveiller()
    {
        try
        {
            var source = Source();
            // The watcher is placed on the parent folder, filtered to the entry named "current",
            // because a folder replaced by rename cannot be watched from inside itself.
            var parent = string.IsNullOrWhiteSpace(source) ? null : Path.GetDirectoryName(source);
            if (parent == null || !Directory.Exists(parent))
            {
                return;
            }
            _surveillance = new FileSystemWatcher(parent)
            {
                NotifyFilter = NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
                Filter = "current",
            };
            FileSystemEventHandler reveille = (_, _) => _reveil.Release();
            _surveillance.Created += reveille;
            _surveillance.Changed += reveille;
            // Renamed uses a different delegate type, so it needs its own lambda.
            _surveillance.Renamed += (_, _) => _reveil.Release();
            _surveillance.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Protection des services : surveillance de current\\ impossible, la passe périodique suffit.");
        }
    }

    public override void Dispose()
    {
        // The watcher is disposed before the semaphore so no late event calls Release on a
        // disposed semaphore.
        _surveillance?.Dispose();
        _reveil.Dispose();
        base.Dispose();
    }
}
