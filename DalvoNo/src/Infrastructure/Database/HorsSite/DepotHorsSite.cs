/*
 * Uploads the workstation's verified backups off site. DeposerAsync keeps successful results whose
 * file still exists, gets the base URL and token through _jeton, and obtains the master key from
 * CleSauvegardeStore. It then clears leftover .sphs files from the send folder and hands each copy
 * to DeposerUneAsync with that key. Every exit goes through Arreter, which records the message and
 * outcome in EtatHorsSite and returns the log lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoNo.Infrastructure.Database.HorsSite;

/// <summary>
/// Dépôt hors site des sauvegardes chiffrées du poste.
/// </summary>
public sealed partial class DepotHorsSite
{
    /// <summary>Chemin de l'API de dépôt (hôte issu du jeton du poste).</summary>
    public const string Chemin = "/api/postes/v1/sauvegardes";

    /// <summary>En-tête qui porte l'empreinte SHA-256 du contenu envoyé.</summary>
    public const string EnteteSha256 = "X-Contenu-Sha256";

    private readonly HttpClient _http;
    /// <summary>
    /// Token source: injected by tests, otherwise LireJeton.
    /// </summary>
    private readonly Func<(string? BaseUrl, string? Jeton)> _jeton;

    /// <summary>Usage courant : transport système, jeton du poste.</summary>
    public DepotHorsSite() : this(null, null) { }

    /// <summary>Transport et jeton injectables pour les tests.</summary>
    internal DepotHorsSite(HttpMessageHandler? transport, Func<(string? BaseUrl, string? Jeton)>? jeton)
    {
        // With an injected handler, disposeHandler false leaves it owned by the caller.
        _http = transport is null ? new HttpClient() : new HttpClient(transport, disposeHandler: false);
        // HttpClient's default 100-second limit would cut off large uploads.
        _http.Timeout = TimeSpan.FromHours(3);
        _jeton = jeton ?? LireJeton;
    }

    private static (string? BaseUrl, string? Jeton) LireJeton()
    {
        var (baseUrl, jeton) = DalvoNo.Modules.Support.PosteJetonMachine.Lire();
        if (string.IsNullOrWhiteSpace(jeton))
        {
            // Sans jeton machine, on se rabat sur le jeton du portail.
            try
            {
                (baseUrl, jeton) = DalvoNo.Modules.Support.PosteJetonPortail.Lire(new DalvoNo.AI.Services.SecureConfigService());
            }
            catch
            {
                // Failing to read the portal token counts as having no token, and DeposerAsync
                // then stops with its missing-token message.
                return (null, null);
            }
        }
        // Le jeton ne voyage que vers le portail du service : une adresse hors HTTPS, ou hors
        // du domaine du service, retombe sur le portail par défaut.
        return (PortailAutorise(baseUrl), jeton);
    }

    internal static string? PortailAutorise(string? url)
    {
        // Keeps only an absolute HTTPS URL whose host is the service domain or one of its
        // subdomains, compared case-insensitively. A null, relative or plain-HTTP URL falls back
        // to the default portal.
        if (Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
            && (u.Host.Equals("portail.example", StringComparison.OrdinalIgnoreCase)
                || u.Host.EndsWith(".portail.example", StringComparison.OrdinalIgnoreCase)))
        {
            return url;
        }
        return "https://portail.example";
    }

    /// <summary>
    /// Dépose, chiffrées, les sauvegardes réussies encore présentes ; l'état du dernier essai est tenu à jour.
    /// </summary>
    public async Task<List<string>> DeposerAsync(
        IReadOnlyList<BackupResult>? verifiees, string dossierSauvegarde, CancellationToken ct = default)
    {
        var journal = new List<string>();
        var etat = EtatHorsSite.Lire(dossierSauvegarde) ?? new EtatHorsSite();
        // The local time of this attempt is stored even when nothing is uploaded.
        etat.DernierEssaiLe = DateTime.Now;

        int deposees = 0, echecs = 0;

        List<string> Arreter(string message, bool reussi)
        {
            etat.DernierMessage = message;
            etat.DernierEssaiReussi = reussi;
            etat.Ecrire(dossierSauvegarde);
            journal.Add("hors site : " + message);
            return journal;
        }

        try
        {
            var copies = verifiees?.Where(r => r.Success && File.Exists(r.FilePath)).ToList() ?? new List<BackupResult>();
            // An empty list is recorded as a failed attempt, not a success.
            if (copies.Count == 0)
                return Arreter("rien à déposer (aucune sauvegarde vérifiée).", false);

            var (baseUrl, token) = _jeton();
            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token))
                return Arreter("jeton du poste absent — ouvrez DalvoNo une fois sur ce poste (le jeton y est recopié), ou réactivez-le.", false);

            var cle = CleSauvegardeStore.ObtenirOuCreer(m => journal.Add("hors site : " + m));
            if (cle is null)
                return Arreter("clé de chiffrement indisponible — aucune copie déposée.", false);

            var envoi = Path.Combine(CleSauvegardeStore.Dossier, "envoi");
            try
            {
                Directory.CreateDirectory(envoi);
                // Deletes encrypted files left by an earlier run. A file that can't be deleted is
                // ignored.
                foreach (var f in Directory.EnumerateFiles(envoi, "*.sphs"))
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch { }
                }

                foreach (var r in copies)
                {
                    // The stop flag ends the loop, and copies not yet tried count as neither
                    // uploaded nor failed. For example, with three copies, if the first succeeds
                    // and the second fails with stop, the message reports 1 upload and 1 failure,
                    // and the attempt fails.
                    var (ok, stop, note) = await DeposerUneAsync(r, cle, envoi, baseUrl, token, ct).ConfigureAwait(false);
                    journal.Add("hors site " + r.Database + " : " + note);
                    if (ok) { deposees++; etat.ParBase[r.Database] = DateTime.Now; etat.DerniereCopieLe = DateTime.Now; }
                    else echecs++;
                    if (stop) break;
                }
            }
            finally
            {
                // The key is wiped after the last upload, even when an upload throws.
                CryptographicOperations.ZeroMemory(cle);
            }

            return Arreter(echecs == 0 ? $"{deposees} copie(s) déposée(s)." : $"{deposees} copie(s) déposée(s), {echecs} échec(s).",
                echecs == 0);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, becomes a failed attempt that is still written
            // to the state.
            return Arreter($"erreur ({ex.GetType().Name} : {ex.Message}).", false);
        }
    }
}
