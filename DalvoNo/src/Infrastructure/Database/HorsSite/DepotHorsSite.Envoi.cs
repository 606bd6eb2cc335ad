using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace DalvoNo.Infrastructure.Database.HorsSite;

public sealed partial class DepotHorsSite
{
    /// <summary>
    /// Encrypts one backup into <paramref name="envoi"/> and posts it to the portal with the
    /// post's token and the SHA-256 of what is sent. Ok: accepted; Stop: the portal refuses the
    /// token (401/403), so the other copies are not tried. The encrypted file is removed afterwards.
    /// </summary>
    private async Task<(bool Ok, bool Stop, string Note)> DeposerUneAsync(
        BackupResult r, byte[] cle, string envoi, string baseUrl, string token, CancellationToken ct)
    {
        var chemin = Path.Combine(envoi, Path.GetFileName(r.FilePath) + ChiffrementSauvegarde.Extension);
        try
        {
            using (var clair = File.OpenRead(r.FilePath))
            using (var chiffre = File.Create(chemin))
                ChiffrementSauvegarde.Chiffrer(clair, chiffre, cle);

            byte[] empreinte;
            using (var lu = File.OpenRead(chemin))
                empreinte = await SHA256.HashDataAsync(lu, ct).ConfigureAwait(false);

            using var contenu = new StreamContent(File.OpenRead(chemin));
            contenu.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var requete = new HttpRequestMessage(HttpMethod.Post,
                baseUrl.TrimEnd('/') + Chemin + "?base=" + Uri.EscapeDataString(r.Database)) { Content = contenu };
            requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            requete.Headers.Add(EnteteSha256, Convert.ToHexString(empreinte).ToLowerInvariant());

            using var reponse = await _http.SendAsync(requete, ct).ConfigureAwait(false);
            if (reponse.IsSuccessStatusCode)
                return (true, false, "copie déposée.");
            bool refusJeton = reponse.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
            return (false, refusJeton, $"refusée par le portail ({(int)reponse.StatusCode}).");
        }
        catch (HttpRequestException ex)
        {
            return (false, false, $"portail injoignable ({ex.Message}).");
        }
        finally
        {
            try { File.Delete(chemin); } catch (IOException) { }
        }
    }
}
