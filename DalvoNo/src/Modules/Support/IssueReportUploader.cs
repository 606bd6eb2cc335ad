using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using DalvoNo.AI.Services;

namespace DalvoNo.Modules.Support;

/// <summary>
/// Envoi des signalements d'incidents/suggestions via <c>POST /api/postes/v1/issues</c>, avec
/// tolérance au jeton refusé : en cas de <c>401</c>/<c>403</c>, la séquence de jetons bascule
/// du jeton complet vers le jeton de signalements (renouvelé via la licence au besoin).
///
/// Un bundle (<see cref="IssueReportManifest"/>) n'est supprimé du spool que sur confirmation
/// explicite du serveur (réponse de succès). Sur erreur HTTP/réseau, il reste et la prochaine
/// tentative (souscription <see cref="IssueReportSpool.QueueChanged"/> au démarrage + vérification
/// régulière toutes les 10 min) le reprendra sans intervention de l'utilisateur.
/// </summary>
public sealed class IssueReportUploader
{
    /// <summary>Client HTTP partagé, délai de 2 minutes par requête.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = null };

    private const string IssuesPath = "/api/postes/v1/issues";

    private readonly SecureConfigService _config;
    private Timer? _timer;
    private int _draining;

    public IssueReportUploader(SecureConfigService config)
    {
        _config = config;
    }

    /// <summary>À appeler une seule fois au démarrage de l'application : le spool laissé par une
    /// session précédente (ex: poste sans réseau qui n'avait pas pu envoyer la veille au soir)
    /// est vidé par le timer, puis à chaque nouveau signalement.</summary>
    public void Start()
    {
        IssueReportSpool.QueueChanged += OnQueueChanged;
        // First run after 20 seconds, then every 10 minutes; the returned task is discarded, so
        // DrainAsync must catch its own errors.
        _timer = new Timer(_ => _ = DrainAsync(), null, TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(10));
    }

    private void OnQueueChanged() => _ = DrainAsync();

    /// <summary>Vide le spool. Réentrances impossibles (<c>Interlocked</c>): déclenché à la fois par <see cref="OnQueueChanged"/> et le timer récurrent. S'arrête au premier échec non définitif.</summary>
    public async Task DrainAsync()
    {
        // Exchange sets the flag and returns the old value in one step: only the caller that saw 0
        // drains, others return at once and are not queued.
        if (Interlocked.Exchange(ref _draining, 1) == 1)
        {
            return;
        }

        try
        {
            var pending = IssueReportSpool.PendingBundles();
            if (pending.Count == 0)
            {
                return;
            }

            // The pending list is read once; bundles queued during this drain wait for the next
            // trigger, and the trigger fired by their write is dropped while this drain runs.
            var jetons = await SequenceJetonsSignalements.DemarrerAsync(
                    PosteJetonPortail.Lire(_config),
                    PosteJetonPortail.LireSignalements(_config),
                    () =>
                    {
                        Log($"renouvellement du jeton de signalement via licence ({pending.Count} rapport(s) en attente)…");
                        return FetchJetonSignalementsAsync();
                    })
                .ConfigureAwait(false);
            // Without any token nothing is sent, so the queue stays intact for the next timer
            // tick.
            if (string.IsNullOrWhiteSpace(jetons.Token))
            {
                Log("aucun jeton de poste utilisable (complet ni signalements) — on réessaiera.");
                return;
            }

            Log($"vidage : {pending.Count} rapport(s), cible {jetons.BaseUrl.TrimEnd('/')}{IssuesPath} (jeton {jetons.Nature})");
            foreach (var path in pending)
            {
                var name = Path.GetFileName(path);
                if (!IssueReportSpool.TryReadBundle(path, out var manifest, out var files) || manifest is null)
                {
                    Log($"{name} : illisible (déchiffrement/zip) → lettre morte");
                    IssueReportSpool.DeadLetter(path);
                    continue;
                }

                var issue = await EnvoyerAsync(jetons.BaseUrl, jetons.Token, manifest, files).ConfigureAwait(false);
                // Each switch moves to the next token kind and resends the same bundle; the loop
                // ends when the sequence has nothing left or the answer is not a token refusal.
                while (issue == Issue.TokenRejete && await jetons.BasculerAsync().ConfigureAwait(false))
                {
                    Log($"{name} : jeton refusé → nouvel essai avec le jeton {jetons.Nature}…");
                    issue = await EnvoyerAsync(jetons.BaseUrl, jetons.Token, manifest, files).ConfigureAwait(false);
                }

                Log($"{name} : {issue}");
                switch (issue)
                {
                    case Issue.Livre:
                        IssueReportSpool.DeleteBundle(path);
                        break;
                    case Issue.RefusDefinitif:
                        IssueReportSpool.DeadLetter(path);
                        break;
                    // A transient failure, or a token still refused, stops the whole drain so
                    // later bundles are not tried against an unreachable or refusing server.
                    default:
                        return;
                }
            }
        }
        catch (Exception ex)
        {
            Log("erreur vidage : " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _draining, 0);
        }
    }

    private static void Log(string message)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalvoNo");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "issue-upload.log");
            try
            {
                // Past 256 KiB the log is deleted and restarted rather than rotated, so older
                // lines are lost.
                if (new FileInfo(path).Length > 262144)
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }

            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>Une seule requête <c>multipart/form-data</c>: partie <c>report</c> (manifeste JSON), puis une partie par pièce jointe, <c>image_N</c>/<c>audio_N</c>/<c>log_N</c>.</summary>
    private static async Task<Issue> EnvoyerAsync(string baseUrl, string token, IssueReportManifest manifest, Dictionary<string, byte[]> files)
    {
        try
        {
            using var content = new MultipartFormDataContent();
            var reportJson = JsonSerializer.Serialize(manifest, JsonOptions);
            content.Add(new StringContent(reportJson, Encoding.UTF8, "application/json"), "report");

            var imageIndex = 0;
            var audioIndex = 0;
            var logIndex = 0;
            // Attachments listed in the manifest but absent or empty in the zip are skipped; the
            // manifest sent still lists them.
            foreach (var attachment in manifest.Attachments ?? new List<IssueAttachmentEntry>())
            {
                if (attachment?.FileName is null || !files.TryGetValue(attachment.FileName, out var data) || data.Length == 0)
                {
                    continue;
                }

                // Counters are per kind and start at 0, so two images and an audio give image_0,
                // image_1 and audio_0; unknown kinds count as images.
                var fieldName = attachment.Kind switch
                {
                    IssueAttachmentKind.Audio => "audio_" + audioIndex++,
                    IssueAttachmentKind.Log => "log_" + logIndex++,
                    _ => "image_" + imageIndex++,
                };

                var part = new ByteArrayContent(data);
                if (!string.IsNullOrWhiteSpace(attachment.ContentType)
                    && MediaTypeHeaderValue.TryParse(attachment.ContentType, out var mediaType))
                {
                    // A declared type that cannot be parsed is ignored and the part is sent
                    // without a content type.
                    part.Headers.ContentType = mediaType;
                }

                content.Add(part, fieldName, attachment.FileName);
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + IssuesPath) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            Log($"  HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
            if (response.IsSuccessStatusCode)
            {
                return Issue.Livre;
            }

            // 400 = manifeste refusé définitivement : inutile de le renvoyer.
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                return Issue.RefusDefinitif;
            }

            return response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? Issue.TokenRejete
                : Issue.Transitoire;
        }
        catch (Exception ex)
        {
            // Timeouts and network errors land here, so the bundle stays in the spool for the next
            // attempt.
            Log("  exception envoi : " + ex.Message);
            return Issue.Transitoire;
        }
    }

    /// <summary>Demande un jeton de signalements via la licence.</summary>
    private Task<(string? Jeton, string? BaseUrl)> FetchJetonSignalementsAsync()
    {
        return PosteJetonPortail.RenouvelerJetonSignalementsAsync(
            _config,
            Http,
            PosteJetonPortail.LireSignalements(_config).Item1,
            Log);
    }
    private enum Issue { Livre, RefusDefinitif, Transitoire, TokenRejete }
}
