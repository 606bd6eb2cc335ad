/*
 * Stores and reads photos attached to a sale in the media database, opening a new context for each
 * call. Every incoming photo goes through Compress before it is added or replaced. Compress
 * shrinks any image larger than 1200 px on a side and re-encodes it as JPEG. Reads return the
 * stored bytes together with a frozen decoded bitmap. GetCountsBySortieAsync tallies Ordonnance
 * and CNI photos for each requested sale.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Ventes.Ordonnancier;

public class OrdonnancierPhotoItem
{
    public int Id { get; set; }
    public TypePhotoOrdonnancier Type { get; set; }
    public BitmapSource Source { get; set; }
    public byte[] Bytes { get; set; }
}

public class OrdonnancierPhotoRepository
{
    private const int MaxDimension = 1200;
    private const int JpegQuality = 82;

    /// <summary>
    /// Adds one row per photo, each compressed and stamped with local time, then writes them all in
    /// a single SaveChangesAsync; an empty sequence saves nothing.
    /// </summary>
    public async Task SavePhotosAsync(int venteId, System.Collections.Generic.IEnumerable<(TypePhotoOrdonnancier type, byte[] bytes)> photos)
    {
        await using var ctx = new MediaDbContext();
        foreach (var (type, bytes) in photos)
        {
            ctx.OrdonnancierPhotos.Add(new OrdonnancierPhotoSet
            {
                SortieVenteLibreId = venteId,
                Type               = type,
                PhotoBytes         = Compress(bytes),
                CapturedAt         = System.DateTime.Now
            });
        }
        await ctx.SaveChangesAsync();
    }

    public async Task<List<OrdonnancierPhotoItem>> GetByEntryAsync(int venteId)
    {
        await using var ctx = new MediaDbContext();
        // Sorting by type and then by capture time keeps photos of one kind together in the order
        // they were taken. Only id, type and bytes are fetched.
        var rows = await ctx.OrdonnancierPhotos
            .Where(p => p.SortieVenteLibreId == venteId)
            .OrderBy(p => p.Type)
            .ThenBy(p => p.CapturedAt)
            .Select(p => new { p.Id, p.Type, p.PhotoBytes })
            .ToListAsync()
            .ConfigureAwait(false);

        // Decoding runs in memory after the query. The bitmaps are frozen, so they can be used
        // from the UI thread even though ConfigureAwait(false) may resume elsewhere.
        return rows.Select(r => new OrdonnancierPhotoItem
        {
            Id     = r.Id,
            Type   = r.Type,
            Bytes  = r.PhotoBytes,
            Source = DecodeFrozen(r.PhotoBytes)
        }).ToList();
    }

    public async Task<Dictionary<int, (int Ordonnance, int Cni)>> GetCountsBySortieAsync(IList<int> sortieIds)
    {
        await using var ctx = new MediaDbContext();
        var rows = await ctx.OrdonnancierPhotos
            .Where(p => sortieIds.Contains(p.SortieVenteLibreId))
            .GroupBy(p => new { p.SortieVenteLibreId, p.Type })
            .Select(g => new { g.Key.SortieVenteLibreId, g.Key.Type, Cnt = g.Count() })
            .ToListAsync();

        // Every requested id starts at (0, 0), so sales without photos still appear. A duplicate
        // id in sortieIds makes ToDictionary throw.
        var counts = sortieIds.ToDictionary(id => id, _ => (Ordonnance: 0, Cni: 0));
        foreach (var r in rows)
        {
            // Example: rows (5, Ordonnance, 2) and (5, CNI, 1) give counts[5] = (2, 1). Types
            // other than Ordonnance and CNI are not counted.
            if (!counts.TryGetValue(r.SortieVenteLibreId, out var current)) continue;
            if (r.Type == TypePhotoOrdonnancier.Ordonnance) current.Ordonnance += r.Cnt;
            else if (r.Type == TypePhotoOrdonnancier.CNI)   current.Cni        += r.Cnt;
            // current is a copy of the value tuple, so it must be written back for the change to
            // stick.
            counts[r.SortieVenteLibreId] = current;
        }
        return counts;
    }

    public async Task DeleteAsync(int id)
    {
        await using var ctx = new MediaDbContext();
        var entity = await ctx.OrdonnancierPhotos.FindAsync(id);
        // An unknown id is ignored without error.
        if (entity != null) { ctx.OrdonnancierPhotos.Remove(entity); await ctx.SaveChangesAsync(); }
    }

    public async Task UpdatePhotoBytesAsync(int id, byte[] bytes)
    {
        // Null or empty input leaves the stored photo unchanged.
        if (bytes is null || bytes.Length == 0) return;
        await using var ctx = new MediaDbContext();
        var entity = await ctx.OrdonnancierPhotos.FindAsync(id);
        if (entity != null) { entity.PhotoBytes = Compress(bytes); await ctx.SaveChangesAsync(); }
    }

    // ── Helpers ────────────────────────────────────────────────────────────────
    private static byte[] Compress(byte[] input)
    {
        // Null or empty input is returned as is, so SavePhotosAsync stores it uncompressed.
        if (input is null || input.Length == 0) return input;
        BitmapImage decoded;
        using (var stream = new MemoryStream(input))
        {
            decoded = new BitmapImage();
            decoded.BeginInit();
            decoded.StreamSource = stream;
            // OnLoad reads the whole stream during EndInit, so the image stays usable after the
            // using block disposes the stream.
            decoded.CacheOption  = BitmapCacheOption.OnLoad;
            decoded.EndInit();
            decoded.Freeze();
        }

        BitmapSource frame = decoded;
        if (decoded.PixelWidth > MaxDimension || decoded.PixelHeight > MaxDimension)
        {
            // The longer side sets the scale, which keeps the aspect ratio. For example, 4000×3000
            // gives 1200/4000 = 0.3, producing 1200×900.
            var scale = MaxDimension / (double)System.Math.Max(decoded.PixelWidth, decoded.PixelHeight);
            var transformed = new TransformedBitmap(decoded, new System.Windows.Media.ScaleTransform(scale, scale));
            transformed.Freeze();
            frame = transformed;
        }

        // The image is re-encoded as JPEG at quality 82 even when no resize was needed.
        var encoder = new JpegBitmapEncoder { QualityLevel = JpegQuality };
        encoder.Frames.Add(BitmapFrame.Create(frame));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    private static BitmapSource DecodeFrozen(byte[] bytes)
    {
        // Returns null for missing bytes, so an item's Source can be null.
        if (bytes is null || bytes.Length == 0) return null;
        using var stream = new MemoryStream(bytes);
        var img = new BitmapImage();
        img.BeginInit();
        img.StreamSource = stream;
        img.CacheOption  = BitmapCacheOption.OnLoad;
        img.EndInit();
        img.Freeze();
        return img;
    }
}
