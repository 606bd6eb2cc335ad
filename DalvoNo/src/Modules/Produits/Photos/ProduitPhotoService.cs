using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoNo.Modules.Produits.Photos;

/// <summary>
/// Récupère la photo d'un produit depuis le portail : <c>GET /media/produits/{id}</c>.
///
/// Cache local avec <c>If-None-Match</c>. Un produit sans photo se souvient de l'absence pendant
/// <see cref="DureeMemoireSansPhoto"/> pour ne pas rappeler le serveur à vide à chaque ligne
/// de grille.
/// </summary>
public static class ProduitPhotoService
{
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Product ids answered 404, with the UTC time of the answer; entries are overwritten or
    /// removed, never expired.
    /// </summary>
    static readonly ConcurrentDictionary<Guid, DateTime> SansPhoto = new();
    static readonly TimeSpan DureeMemoireSansPhoto = TimeSpan.FromHours(1);

    /// <summary>
    /// One shared task per product currently being fetched, so concurrent callers make one request.
    /// </summary>
    static readonly ConcurrentDictionary<Guid, Task<byte[]?>> EnVol = new();

    /// <summary>
    /// Environment variable wins; the trailing slash is trimmed so the path joins with a single
    /// slash.
    /// </summary>
    static string BaseUrl => Environment.GetEnvironmentVariable("DALVONO_PORTAL_URL")?.TrimEnd('/')
                             ?? "https://portail-officine.example";

    static string DossierCache => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DalvoNo", "photos-produits");

    /// <summary>
    /// Les octets JPEG de la photo du produit, ou <c>null</c> si le produit n'en a pas (ou pas
    /// encore). Dédoublonné : plusieurs cellules d'une même ligne de grille demandent la même
    /// photo, on n'y va qu'une fois.
    /// </summary>
    public static async Task<byte[]?> ObtenirAsync(Guid produitId, CancellationToken ct = default)
    {
        // An empty id never reaches the network or the cache.
        if (produitId == Guid.Empty) return null;

        // A 404 less than an hour old returns null without a request; after that the server is
        // asked again.
        if (SansPhoto.TryGetValue(produitId, out var derniereAbsence)
            && DateTime.UtcNow - derniereAbsence < DureeMemoireSansPhoto)
            return null;

        var tache = EnVol.GetOrAdd(produitId, RecupererAsync);

        // Une tâche déjà terminée mais pas encore retirée ne doit pas resservir un vieux résultat.
        if (tache.IsCompleted)
        {
            // The pair overload removes only if the stored task is still this one, so a fresh
            // fetch added by another caller is never dropped.
            EnVol.TryRemove(new KeyValuePair<Guid, Task<byte[]?>>(produitId, tache));
            tache = EnVol.GetOrAdd(produitId, RecupererAsync);
        }

        // La tâche en vol est retirée dès qu'elle est faite — sinon un produit sans photo
        // resterait collé au dictionnaire à jamais.
        _ = tache.ContinueWith(
            t => EnVol.TryRemove(new KeyValuePair<Guid, Task<byte[]?>>(produitId, t)),
            TaskScheduler.Default);

        try
        {
            // Cancelling only stops this caller's wait; the shared fetch continues for other
            // callers and for the cache.
            return await tache.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    static async Task<byte[]?> RecupererAsync(Guid produitId)
    {
        // The fetch ignores caller cancellation because its result is shared by every waiter.
        var ct = CancellationToken.None;
        var cheminImage = Path.Combine(DossierCache, $"{produitId:N}.img");
        var cheminEtag = cheminImage + ".etag";

        string? etag = null;
        byte[]? copieLocale = null;
        try
        {
            if (File.Exists(cheminImage))
            {
                copieLocale = File.ReadAllBytes(cheminImage);
                if (File.Exists(cheminEtag))
                    etag = File.ReadAllText(cheminEtag);
            }
        }
        catch
        {
            // Un cache illisible ne doit jamais empêcher d'aller chercher la photo.
        }

        try
        {
            using var requete = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/media/produits/{produitId:D}");
            // A conditional request is sent only when the cached bytes exist to answer a 304.
            if (!string.IsNullOrEmpty(etag) && copieLocale is not null)
                requete.Headers.IfNoneMatch.Add(new System.Net.Http.Headers.EntityTagHeaderValue(etag));

            using var reponse = await Http.SendAsync(requete, ct).ConfigureAwait(false);

            if (reponse.StatusCode == HttpStatusCode.NotModified) return copieLocale;

            if (reponse.StatusCode == HttpStatusCode.NotFound)
            {
                // Local copy is deleted so a removed photo is not served again from cache.
                SansPhoto[produitId] = DateTime.UtcNow;
                Effacer(cheminImage, cheminEtag);
                return null;
            }

            // Other server errors keep showing the cached photo, if any.
            if (!reponse.IsSuccessStatusCode) return copieLocale;

            var octets = await reponse.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // An empty body never overwrites a valid cache.
            if (octets.Length == 0) return copieLocale;

            SansPhoto.TryRemove(produitId, out _);
            Ecrire(cheminImage, cheminEtag, octets, reponse.Headers.ETag?.Tag);
            return octets;
        }
        catch (OperationCanceledException)
        {
            return copieLocale;
        }
        catch
        {
            // Pas de réseau : on se rabat sur la copie locale, s'il y en a une.
            return copieLocale;
        }
    }

    static void Ecrire(string cheminImage, string cheminEtag, byte[] octets, string? etag)
    {
        try
        {
            Directory.CreateDirectory(DossierCache);
            File.WriteAllBytes(cheminImage, octets);
            // Without a new ETag the old one is deleted, otherwise it would pair with the new
            // image.
            if (string.IsNullOrEmpty(etag))
                Effacer(null, cheminEtag);
            else
                File.WriteAllText(cheminEtag, etag);
        }
        catch
        {
            // Cache inaccessible : la photo s'affiche quand même, elle sera simplement
            // retéléchargée au prochain affichage.
        }
    }

    static void Effacer(string? cheminImage, string cheminEtag)
    {
        // Each deletion is tried separately so a failure on one file does not leave the other.
        try { if (cheminImage is not null && File.Exists(cheminImage)) File.Delete(cheminImage); } catch { }
        try { if (cheminEtag is not null && File.Exists(cheminEtag)) File.Delete(cheminEtag); } catch { }
    }
}
