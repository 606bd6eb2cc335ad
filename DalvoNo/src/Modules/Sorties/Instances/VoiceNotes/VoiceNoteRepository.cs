using DalvoNo.Infrastructure.Media;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Modules.Sorties.Instances.VoiceNotes;

/// <summary>
/// Persiste et charge les vocaux d'instance dans la base MEDIA PostgreSQL
/// via un <see cref="MediaDbContext"/>.
/// </summary>
public class VoiceNoteRepository
{
	/// <summary>
	/// Each byte array becomes its own row with the same sale id; all rows are written in one
	/// SaveChangesAsync, so an empty list writes nothing.
	/// </summary>
	public async Task SaveAsync(int sortieVenteChifaId, IReadOnlyList<byte[]> wavFiles)
	{
		await using var ctx = new MediaDbContext();
		foreach (byte[] b in wavFiles)
		{
			ctx.InstanceVoiceNotes.Add(new InstanceVoiceNoteSet
			{
				SortieVenteChifaId = sortieVenteChifaId,
				WavBytes           = b,
				RecordedAt         = DateTime.Now,
				// Durée approximative en secondes lue dans l'en-tête du WAV
				DurationSeconds = ParseDurationSeconds(b),
			});
		}
		await ctx.SaveChangesAsync();
	}

	/// <summary>
	/// Loads full rows including the WAV bytes, ordered oldest first; an unknown id gives an empty
	/// list.
	/// </summary>
	public async Task<List<InstanceVoiceNoteSet>> GetBySortieAsync(int sortieVenteChifaId)
	{
		await using var c = new MediaDbContext();
		return c.InstanceVoiceNotes
			.Where(n => n.SortieVenteChifaId == sortieVenteChifaId)
			.OrderBy(n => n.RecordedAt)
			.ToList();
	}

	/// <summary>
	/// Métadonnées des vocaux (Id, RecordedAt, DurationSeconds, octets) SANS les
	/// octets WAV — projection <c>AsNoTracking</c> : seule la taille du WAV est lue.
	/// </summary>
	public async Task<List<(int Id, DateTime RecordedAt, int DurationSeconds, int Octets)>> GetResumeBySortieAsync(int sortieVenteChifaId)
	{
		await using var c = new MediaDbContext();
		var lite = await c.InstanceVoiceNotes
			.AsNoTracking()
			.Where(n => n.SortieVenteChifaId == sortieVenteChifaId)
			.OrderBy(n => n.RecordedAt)
			.Select(n => new
			{
				n.Id,
				n.RecordedAt,
				n.DurationSeconds,
				Octets = n.WavBytes == null ? 0 : n.WavBytes.Length,
			})
			.ToListAsync();
		// The anonymous projection is turned into a tuple after the query has run.
		return lite
			.Select(l => (l.Id, l.RecordedAt, l.DurationSeconds, l.Octets))
			.ToList();
	}

	/// <summary>Nombre de notes par <see cref="InstanceVoiceNoteSet.SortieVenteChifaId"/>.</summary>
	public async Task<Dictionary<int, int>> CountBySortiesAsync(IReadOnlyCollection<int> sortieVenteChifaIds)
	{
		// Sales with no notes have no key in the result, so callers must treat a missing key as
		// zero.
		await using var c = new MediaDbContext();
		return await c.InstanceVoiceNotes
			.AsNoTracking()
			.Where(n => sortieVenteChifaIds.Contains(n.SortieVenteChifaId))
			.GroupBy(n => n.SortieVenteChifaId)
			.Select(g => new { Key = g.Key, Nb = g.Count() })
			.ToDictionaryAsync(x => x.Key, x => x.Nb);
	}

	public async Task<InstanceVoiceNoteSet?> LoadAsync(int id)
	{
		await using var c = new MediaDbContext();
		return await c.InstanceVoiceNotes.FindAsync(id);
	}

	/// <summary>
	/// An unknown id is ignored, with no save.
	/// </summary>
	public async Task DeleteAsync(int id)
	{
		await using var c = new MediaDbContext();
		var x = await c.InstanceVoiceNotes.FindAsync(id);
		if (x != null) { c.InstanceVoiceNotes.Remove(x); await c.SaveChangesAsync(); }
	}

	/// <summary>
	/// Assumes the canonical 44-byte header; integer division truncates, e.g. 441000 data bytes at
	/// 88200 bytes per second gives 5.
	/// </summary>
	private static int ParseDurationSeconds(byte[] wav)
	{
		// WAV PCM canonique : byte rate dans le chunk fmt, taille dans le chunk data
		if (wav.Length < 44) return 0;
		try
		{
			int byteRate = BitConverter.ToInt32(wav, 28);   // offset 28 = nAvgBytesPerSec
			int dataSize = BitConverter.ToInt32(wav, 40);   // offset 40 = data chunk size
			// A zero or negative byte rate would divide by zero or give a negative result, so it
			// gives 0.
			return byteRate > 0 ? dataSize / byteRate : 0;
		}
		catch { return 0; }
	}
}
