/*
 * Uploads a device security report to a portal over HTTP and schedules that upload to repeat. A
 * timer, or a direct caller such as the view model, first collects the device state and evaluates
 * it into checks. The result is then mapped to the wire types at the bottom of the file and posted
 * as JSON with a bearer token read from local configuration. An interlocked flag shared by both
 * paths lets only one send run at a time per instance. Outcomes and errors go to a small local log
 * file and are never thrown to the caller.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using DalvoNo.Modules.Support;

namespace DalvoNo.Modules.Configurations.Securite
{
    /// <summary>
    /// Remonte le bilan sécurité au portail.
    /// Authentifié par "Authorization: Bearer &lt;jeton du poste&gt;" lu localement (cf. PosteJetonPortail).
    /// </summary>
    public sealed class BilanSecuriteUploader
    {
        public const string Chemin = "/api/postes/v1/securite/bilan";

        /// <summary>
        /// Shared by every instance; a request that exceeds the 30 s timeout throws, which
        /// EnvoyerAsync catches and turns into false.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// A null naming policy keeps property names exactly as declared (Version, CollecteLe,
        /// Controles…), so renaming a property changes the JSON key the portal receives.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null
        };

        private readonly AI.Services.SecureConfigService _config;
        /// <summary>
        /// Held in a field so the timer stays referenced and keeps firing after Start returns.
        /// </summary>
        private System.Threading.Timer _timer;
        private int _enCours; // 0/1 – évite deux envois simultanés

        public BilanSecuriteUploader(AI.Services.SecureConfigService config)
        {
            _config = config;
        }

        /// <summary>
        /// Premier bilan : 3 min après le démarrage, puis toutes les 24 h.
        /// </summary>
        public void Start()
        {
            // The callback is an async lambda run as fire-and-forget, which is why
            // CollecterEtEnvoyerAsync must catch everything itself.
            _timer = new System.Threading.Timer(
                async _ => await CollecterEtEnvoyerAsync(), null,
                TimeSpan.FromMinutes(3), TimeSpan.FromHours(24));
        }

        private async Task CollecterEtEnvoyerAsync()
        {
            try
            {
                // ConfigureAwait(false) because this path runs on a timer thread with no UI to
                // return to.
                var etat = await CollecteurSecuritePoste.CollecterAsync().ConfigureAwait(false);
                var controles = BilanSecurite.Evaluer(etat, DateTime.Now);
                await EnvoyerAsync(etat, controles).ConfigureAwait(false);
            }
            catch (Exception ex) { Log("erreur collecte : " + ex.Message); }
        }

        /// <summary>Envoie un bilan déjà calculé. Renvoie true si le portail l'a accepté.</summary>
        public async Task<bool> EnvoyerAsync(EtatSecuritePoste etat, IReadOnlyList<ControleSecurite> controles)
        {
            // Checked before the flag is taken, so this early return needs no reset.
            if (etat is null || controles is null) return false;
            // Exchange returns the previous value: 1 means another send is in progress, so this
            // call returns false without waiting. A busy refusal therefore looks the same to the
            // caller as a failed send.
            if (Interlocked.Exchange(ref _enCours, 1) == 1) return false;
            try
            {
                // Both values are required; a blank URL or token stops the upload before any
                // network call.
                var (url, jeton) = PosteJetonPortail.Lire(_config);
                if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(jeton))
                {
                    Log("aucun jeton complet du poste — bilan non remonté (reconnectez le pharmacien / réactivez le poste).");
                    return false;
                }

                var envoi = new BilanSecuriteEnvoi
                {
                    Version = 1,
                    CollecteLe = new DateTimeOffset(etat.CollecteLe),
                    AppVersion = Essayer(() => App.GetDisplayVersion()),
                    Windows = etat.WindowsNom,
                    PosteClient = etat.EstPosteClient,
                    NiveauGlobal = BilanSecurite.NiveauGlobal(controles).ToString(),
                    Controles = controles.Select(c => new ControleSecuriteEnvoi
                    {
                        Code = c.Code,
                        Famille = c.Famille,
                        Titre = c.Titre,
                        Niveau = c.Niveau.ToString(),
                        Constat = c.Constat,
                        Remede = c.Remede
                    }).ToList()
                };

                // TrimEnd removes any trailing slashes from the base URL, so appending Chemin,
                // which starts with "/", never produces a doubled slash.
                using var request = new HttpRequestMessage(HttpMethod.Post, url.TrimEnd('/') + Chemin);
                request.Content = new StringContent(JsonSerializer.Serialize(envoi, JsonOptions),
                                                    Encoding.UTF8, "application/json");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jeton);

                using var r = await Http.SendAsync(request).ConfigureAwait(false);
                if (r.IsSuccessStatusCode)
                {
                    Log($"bilan remonté : {envoi.NiveauGlobal}, {envoi.Controles.Count} contrôle(s).");
                    return true;
                }
                // The status is logged with a hint chosen by code: 401 or 403 adds the
                // token-refused hint, 404 adds the portal-not-updated hint, and any other code
                // adds nothing.
                Log($"HTTP {(int)r.StatusCode} {r.ReasonPhrase}"
                    + ((int)r.StatusCode is 401 or 403 ? " — jeton du poste refusé : reconnectez le pharmacien / réactivez le poste."
                       : (int)r.StatusCode == 404 ? " — portail pas encore à jour." : ""));
                return false;
            }
            catch (Exception ex)
            {
                Log("exception envoi : " + ex.Message);
                return false;
            }
            finally { Interlocked.Exchange(ref _enCours, 0); }
        }

        /// <summary>
        /// Swallows any exception from f and returns null, for optional fields that must not block
        /// the upload.
        /// </summary>
        private static string Essayer(Func<string> f)
        {
            try { return f(); } catch { return null; }
        }

        // Journal local minimal — rotation à ~256 Ko.
        private static void Log(string message)
        {
            // Every failure is swallowed, so logging never throws into the upload path.
            try
            {
                string dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvoNo");
                System.IO.Directory.CreateDirectory(dir);
                string f = System.IO.Path.Combine(dir, "bilan-securite.log");
                // Once the file passes 256 × 1024 = 262,144 bytes it is deleted and the next
                // append starts a fresh file. If the file does not exist yet, FileInfo.Length
                // throws and the inner catch ignores it.
                try { if (new System.IO.FileInfo(f).Length > 256 * 1024) System.IO.File.Delete(f); } catch { }
                System.IO.File.AppendAllText(f, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
            }
            catch { }
        }
    }

    /// <summary>Contrat du portail : énumérations en texte
    /// ("Ok" | "Info" | "Attention" | "Critique" | "Inconnu").</summary>
    public sealed class BilanSecuriteEnvoi
    {
        /// <summary>
        /// Serialized under these exact property names.
        /// </summary>
        public int Version { get; set; } = 1;
        public DateTimeOffset CollecteLe { get; set; }
        public string AppVersion { get; set; }
        public string Windows { get; set; }
        public bool PosteClient { get; set; }
        public string NiveauGlobal { get; set; }
        public List<ControleSecuriteEnvoi> Controles { get; set; } = new();
    }

    public sealed class ControleSecuriteEnvoi
    {
        public string Code { get; set; }
        public string Famille { get; set; }
        public string Titre { get; set; }
        public string Niveau { get; set; }   // "Ok" | "Info" | "Attention" | "Critique" | "Inconnu"
        public string Constat { get; set; }
        public string Remede { get; set; }
    }
}
