using Microsoft.EntityFrameworkCore;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Models;

namespace DalvoNo.Modules.Clients.Notes;

/// <summary>Notes du dossier client + compteurs (vue carte).</summary>
public class ClientNotesRepository
{
    private readonly Func<DbContext> _dbContextFactory;

    public ClientNotesRepository(Func<DbContext> dbContextFactory) => _dbContextFactory = dbContextFactory;

    /// <summary>(nb notes écrites, nb notes vocales).</summary>
    public async Task<(int ecrites, int vocales)> CompterAsync(int clientId)
    {
        // Ids of zero or below return (0, 0) without opening a context.
        if (clientId <= 0) return (0, 0);
        using var context = _dbContextFactory();
        // Written and voice notes live in two separate databases, so they are counted with two
        // contexts and cannot be joined in one query.
        var ecrites = await context.Set<ClientNoteSet>().CountAsync(n => n.ClientSetId == clientId);
        await using var media = new MediaDbContext();
        var vocales = await media.ClientVoiceNotes.CountAsync(n => n.ClientSetId == clientId);
        return (ecrites, vocales);
    }

    /// <summary>Nom du client (pour le journal d'audit).</summary>
    public async Task<string?> GetNomClientAsync(int clientId)
    {
        using var context = _dbContextFactory();
        var c = await context.Set<ClientSet>().AsNoTracking()
            .Where(x => x.Id == clientId)
            .Select(x => new { x.Nom, x.Prenom })
            .FirstOrDefaultAsync();
        // Trim removes the stray space when either the last name or the first name is empty.
        return c == null ? null : $"{c.Nom} {c.Prenom}".Trim();
    }

    /// <summary>Compteurs de notes pour un ensemble de clients.</summary>
    public async Task<System.Collections.Generic.Dictionary<int, int>> CompterParClientsAsync(
        System.Collections.Generic.IReadOnlyCollection<int> clientIds)
    {
        // Ids of zero or below and duplicates are dropped before querying; an empty result returns
        // an empty dictionary without touching either database.
        var ids = clientIds.Where(i => i > 0).Distinct().ToArray();
        if (ids.Length == 0) return new System.Collections.Generic.Dictionary<int, int>();
        using var context = _dbContextFactory();
        var notes = await context.Set<ClientNoteSet>()
            .AsNoTracking()
            .Where(n => ids.Contains(n.ClientSetId))
            .GroupBy(n => n.ClientSetId)
            .Select(g => new { ClientId = g.Key, Nb = g.Count() })
            .ToListAsync();
        await using var media = new MediaDbContext();
        var vocales = await media.ClientVoiceNotes
            .AsNoTracking()
            .Where(n => ids.Contains(n.ClientSetId))
            .GroupBy(n => n.ClientSetId)
            .Select(g => new { ClientId = g.Key, Nb = g.Count() })
            .ToListAsync();
        var total = new System.Collections.Generic.Dictionary<int, int>();
        foreach (var n in notes) total[n.ClientId] = n.Nb;
        foreach (var n in vocales)
            total[n.ClientId] = (total.TryGetValue(n.ClientId, out var v) ? v : 0) + n.Nb;
        return total;
    }

    /// <summary>Toutes les notes du client, les plus récentes d'abord.</summary>
    public async Task<List<ClientNoteSet>> GetNotesAsync(int clientId)
    {
        using var context = _dbContextFactory();
        return await context.Set<ClientNoteSet>()
            .AsNoTracking()
            .Where(n => n.ClientSetId == clientId)
            .OrderByDescending(n => n.CreeLe)
            .ThenByDescending(n => n.Id)
            .ToListAsync();
    }

    /// <summary>Ajoute une note au fil du dossier.</summary>
    public async Task<ClientNoteSet> AjouterNoteAsync(int clientId, string texte, string? auteur)
    {
        // A null text is handled like an empty one, so it reaches the same exception.
        texte = (texte ?? string.Empty).Trim();
        if (texte.Length == 0) throw new ArgumentException("La note est vide.", nameof(texte));
        // Text longer than 1000 characters is cut silently rather than rejected; only an empty or
        // whitespace-only note throws.
        if (texte.Length > 1000) texte = texte[..1000];

        var note = new ClientNoteSet
        {
            ClientSetId = clientId,
            Texte = texte,
            CreeLe = DateTime.Now,
            Auteur = auteur
        };
        using var context = _dbContextFactory();
        context.Set<ClientNoteSet>().Add(note);
        await context.SaveChangesAsync();
        return note;
    }

    /// <summary>Supprime une note (geste volontaire de l'opératrice).
    /// Retourne l'id du client concerné (journal d'audit).</summary>
    public async Task<int?> SupprimerNoteAsync(int noteId)
    {
        using var context = _dbContextFactory();
        // The client id is read before the delete because it is gone afterwards and the caller
        // needs it for the audit log; null means the note did not exist.
        var clientId = await context.Set<ClientNoteSet>()
            .Where(n => n.Id == noteId)
            .Select(n => (int?)n.ClientSetId)
            .FirstOrDefaultAsync();
        if (clientId == null) return null;
        await context.Set<ClientNoteSet>().Where(n => n.Id == noteId).ExecuteDeleteAsync();
        return clientId;
    }

    // ----------------- Notes vocales -----------------
    // Médias lourds : base séparée.

    /// <summary>Toutes les notes vocales du client, les plus récentes d'abord
    /// (médias lourds : base dédiée — cf. DalvoNo.Infrastructure.Media).</summary>
    public async Task<List<ClientVoiceNoteSet>> GetNotesVocalesAsync(int clientId)
    {
        await using var media = new MediaDbContext();
        return await media.ClientVoiceNotes
            .AsNoTracking()
            .Where(n => n.ClientSetId == clientId)
            .OrderByDescending(n => n.RecordedAt)
            .ToListAsync();
    }

    /// <summary>Ajoute des notes vocales à un client depuis des WAV
    /// (les WAV vides ou réduits à l'en-tête sont ignorés).</summary>
    public async Task AjouterNotesVocalesAsync(int clientId, IReadOnlyList<byte[]> wavs)
    {
        if (wavs == null || wavs.Count == 0) return;
        await using var media = new MediaDbContext();
        foreach (var b in wavs)
        {
            // A WAV of 44 bytes or fewer is treated as header only, so it carries no audio and is
            // skipped rather than stored as an empty note.
            if (b == null || b.Length <= 44) continue;
            media.ClientVoiceNotes.Add(new ClientVoiceNoteSet
            {
                ClientSetId = clientId,
                WavBytes = b,
                RecordedAt = DateTime.Now,
                DurationSeconds = WavPcm.DureeSecondes(b)
            });
        }
        // All accepted recordings are saved in one call; if every WAV was skipped, nothing is
        // written.
        await media.SaveChangesAsync();
    }

    /// <summary>Supprime une note vocale ; retourne l'id du client concerné
    /// (null si inexistante).</summary>
    public async Task<int?> SupprimerNoteVocaleAsync(int id)
    {
        await using var media = new MediaDbContext();
        // The client id is read first so the caller can log it; a missing note returns null and
        // nothing is deleted.
        var clientId = await media.ClientVoiceNotes.Where(n => n.Id == id)
            .Select(n => (int?)n.ClientSetId).FirstOrDefaultAsync();
        if (clientId == null) return null;
        await media.ClientVoiceNotes.Where(n => n.Id == id).ExecuteDeleteAsync();
        return clientId;
    }

    /// <summary>Notes vocales d'un client sans les octets audio (liste).</summary>
    public async Task<List<(int Id, DateTime RecordedAt, int DurationSeconds, int Octets)>> GetNotesVocalesSansSonAsync(int clientId)
    {
        await using var media = new MediaDbContext();
        var lignes = await media.ClientVoiceNotes.AsNoTracking()
            .Where(n => n.ClientSetId == clientId)
            .OrderByDescending(n => n.RecordedAt)
            .Select(n => new
            {
                n.Id, n.RecordedAt, n.DurationSeconds,
                Octets = n.WavBytes == null ? 0 : n.WavBytes.Length
            }).ToListAsync();
        return lignes.Select(l => (l.Id, l.RecordedAt, l.DurationSeconds, l.Octets)).ToList();
    }

    /// <summary>Charge une note vocale avec ses octets (pour la lire).</summary>
    public async Task<ClientVoiceNoteSet?> LoadNoteVocaleAsync(int id)
    {
        await using var media = new MediaDbContext();
        return await media.ClientVoiceNotes.AsNoTracking().FirstOrDefaultAsync(n => n.Id == id);
    }

    /// <summary>Bascule les notes vocales des copies (médias lourds, base
    /// séparée, pas de FK) vers le client principal.
    /// Retourne le nombre de notes déplacées.</summary>
    public static async Task<int> ReaiguillerNotesVocalesAsync(
        int principalId, System.Collections.Generic.IReadOnlyCollection<int> copies)
    {
        // Without this guard an empty list would still open the media database for an update that
        // can match nothing; returning 0 keeps the count meaningful.
        if (copies == null || copies.Count == 0) return 0;
        await using var media = new MediaDbContext();
        // The media database has no foreign key to the client table, so a merge must move voice
        // notes explicitly, or they stay attached to the removed copy ids.
        return await media.ClientVoiceNotes
            .Where(n => copies.Contains(n.ClientSetId))
            .ExecuteUpdateAsync(set => set.SetProperty(n => n.ClientSetId, principalId));
    }
}
