/*
 * Saves, lists and deletes photos attached to a supplier payment in the media database. Each
 * method opens its own MediaDbContext and disposes of it before returning, so no tracked state
 * carries over between calls.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Infrastructure.Media;

namespace DalvoNo.Modules.Fournisseurs.Financials;

public class PaiementFournisseurPhotoItem
{
    #region Properties

    public int Id { get; set; }
    public byte[] Bytes { get; set; }

    #endregion
}

public class PaiementFournisseurPhotoRepository
{
    #region Public Methods

    public async Task SavePhotosAsync(int paiementId, IEnumerable<byte[]> photos)
    {
        await using var ctx = new MediaDbContext();
        // All photos are added first and committed together by one SaveChangesAsync; each photo's
        // CapturedAt is read separately from DateTime.Now.
        foreach (var bytes in photos)
            ctx.PaiementFournisseurPhotos.Add(new PaiementFournisseurPhotoSet
            {
                PaiementFournisseurId = paiementId,
                PhotoBytes = bytes,
                CapturedAt = DateTime.Now,
            });
        await ctx.SaveChangesAsync();
    }

    public async Task<List<PaiementFournisseurPhotoItem>> GetPhotosByPaiementAsync(int paiementId)
    {
        using var ctx = new MediaDbContext();
        // Only Id and the bytes are selected, and rows are ordered by CapturedAt, so photos come
        // back in capture order; a payment with no photos gives an empty list.
        var records = await ctx.PaiementFournisseurPhotos
            .Where(p => p.PaiementFournisseurId == paiementId)
            .OrderBy(p => p.CapturedAt)
            .Select(p => new { p.Id, p.PhotoBytes })
            .ToListAsync();
        return records.Select(r => new PaiementFournisseurPhotoItem { Id = r.Id, Bytes = r.PhotoBytes }).ToList();
    }

    public async Task DeletePhotoAsync(int id)
    {
        await using var ctx = new MediaDbContext();
        var photo = await ctx.PaiementFournisseurPhotos.FindAsync(id);
        // An unknown id does nothing and does not call SaveChangesAsync.
        if (photo is not null)
        {
            ctx.PaiementFournisseurPhotos.Remove(photo);
            await ctx.SaveChangesAsync();
        }
    }

    #endregion
}
