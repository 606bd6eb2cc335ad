namespace DalvoNo.Officine.Agent.Handlers;

using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Utils;
using DalvoNo.Infrastructure;
using DalvoNo.Models;
using System.Linq;

/// <summary>
/// Ouvre le tiroir-caisse qui dépend de l'agent. Les chemins qui ouvrent le tiroir cherchent le poste
/// au même endroit, au lieu d'en copier un et de le faire diverger.
/// </summary>
/// <remarks>
/// Un tiroir-caisse, c'est physique : c'est l'agent qui le pilote.
/// </remarks>
internal static class TiroirCaisse
{
    /// <summary>
    /// L'identifiant du poste où l'agent tourne. <c>null</c> : l'identité du poste n'est jamais arrivée, ou
    /// cette machine n'est à aucun poste — ce qui n'est pas un état normal d'un poste de vente.
    /// </summary>
    /// <remarks>
    /// <b>C'est l'identité du MATÉRIEL qui identifie le poste, pas le nom de la machine.</b> Le numéro de série
    /// du disque (<c>Helpers.NumeroSerieDisque</c>) ne change pas quand on renomme le PC ; c'est lui qu'on
    /// compare aux postes de la base.
    /// </remarks>
    internal static async Task<int?> MonPosteIdAsync(Func<AppDbContext> dbFactory, CancellationToken ct)
    {
        // The disk serial is compared as is, with no trimming or case folding.
        var serie = Helpers.NumeroSerieDisque;
        if (string.IsNullOrWhiteSpace(serie))
        {
            // A blank serial returns null without a database round trip. Callers treat that as
            // "not this post".
            return null;
        }

        using var db = dbFactory();
        // If several posts share a serial, the first row wins. There is no ordering, so which one
        // wins is not fixed.
        return await db.Set<PosteSet>().AsNoTracking()
            .Where(p => p.NumeroSerie == serie)
            .Select(p => (int?)p.Id)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>Le poste OÙ une session de caisse a eu lieu — le tiroir appartient à ce poste-là.</summary>
    internal static async Task<int?> PosteDeLaSessionAsync(Func<AppDbContext> dbFactory, int sessionId, CancellationToken ct)
    {
        using var db = dbFactory();
        // An unknown session and a session with a null PosteSetId both give null. Callers cannot
        // tell them apart.
        return await db.Set<SessionSet>().AsNoTracking()
            .Where(s => s.Id == sessionId)
            .Select(s => s.PosteSetId)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>L'impulsion physique. Elle trouve elle-même le port série — rien à lui dire.</summary>
    /// <remarks><c>false</c> : aucun port COM n'a accepté. Le journal l'avertit déjà.</remarks>
    internal static bool Actionner(ILogger logger)
    {
        // This call blocks while it probes the serial ports. It runs after the record has been
        // saved.
        var ouvert = TiroirCaissePhysique.Ouvrir();
        if (!ouvert)
        {
            // Only a warning is logged. The caller still gets false and decides what to report.
            logger.LogWarning("Tiroir-caisse : ouverture impossible sur ce poste (aucun port COM n'a accepté l'impulsion).");
        }

        return ouvert;
    }
}
