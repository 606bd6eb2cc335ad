using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Cloture;

/// <summary>
/// Une entrée clôturée par l'administrateur se consulte, mais ne se modifie plus et ne se
/// supprime plus, pas plus que ses lots, tant qu'elle n'a pas été réouverte.
/// </summary>
public static class ClotureEntrees
{
    /// <summary>Clôture les entrées encore ouvertes ; rend le nombre d'entrées changées.</summary>
    public static Task<int> CloturerAsync(Func<DbContext> dbFactory, IEnumerable<int> ids, CancellationToken ct = default)
        => ChangerAsync(dbFactory, ids, DateTime.Now, ct);

    /// <summary>Réouvre les entrées clôturées ; rend le nombre d'entrées changées.</summary>
    public static Task<int> ReouvrirAsync(Func<DbContext> dbFactory, IEnumerable<int> ids, CancellationToken ct = default)
        => ChangerAsync(dbFactory, ids, null, ct);

    private static async Task<int> ChangerAsync(Func<DbContext> dbFactory, IEnumerable<int> ids, DateTime? cloture, CancellationToken ct)
    {
        await using var db = dbFactory();
        // SaveChanges never writes DateCloture (see AppDbContext), so the column is set directly.
        return await db.Set<EntreeSet>().Where(e => ids.Contains(e.Id) && (e.DateCloture == null) == (cloture != null))
            .ExecuteUpdateAsync(s => s.SetProperty(e => e.DateCloture, cloture), ct);
    }

    /// <summary>
    /// Les entrées rattachées à un inventaire.
    /// </summary>
    public static async Task<List<int>> EntreesDeLInventaireAsync(Func<DbContext> dbFactory, int inventaireId,
        CancellationToken ct = default)
    {
        // Each call creates and disposes its own context, so results are not tracked or shared.
        await using var db = dbFactory();

        // An inventory with no entries gives an empty list, not null.
        return await db.Set<EntreeInventaireSet>()
            .AsNoTracking()
            .Where(e => e.InventairesSetId == inventaireId)
            .Select(e => e.Id)
            .ToListAsync(ct);
    }

    /// <summary>
    /// La date de clôture de l'entrée, <c>null</c> si elle n'est pas clôturée.
    /// </summary>
    public static async Task<DateTime?> DateClotureAsync(Func<DbContext> dbFactory, int entreeId,
        CancellationToken ct = default)
    {
        await using var db = dbFactory();

        return await db.Set<EntreeSet>()
            .AsNoTracking()
            .Where(e => e.Id == entreeId)
            .Select(e => e.DateCloture)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// La désignation de l'entrée clôturée à laquelle appartient le lot.
    /// </summary>
    /// <returns><c>null</c> si l'entrée du lot n'est pas clôturée.</returns>
    public static async Task<string?> EntreeClotureeDuLotAsync(Func<DbContext> dbFactory, int ligneEntreeId,
        CancellationToken ct = default)
    {
        await using var db = dbFactory();

        var entree = await db.Set<LigneEntreeSet>()
            .AsNoTracking()
            .Where(l => l.Id == ligneEntreeId && l.Entree.DateCloture != null)
            .Select(l => new
            {
                l.EntreeId,
                Numero = (l.Entree as EntreeFournisseurSet)!.Numero ?? (l.Entree as EntreeAvoirSet)!.Numero,
            })
            .FirstOrDefaultAsync(ct);

        return entree == null ? null : Designation(entree.EntreeId, entree.Numero);
    }

    public static string MessageEntreeCloturee(string designation, DateTime? dateCloture)
    {
        // Without a date, the " le …" part is dropped entirely.
        return "L'entrée n° " + designation + " a été clôturée par l'administrateur"
             + (dateCloture is { } date ? $" le {date:dd/MM/yyyy à HH:mm}" : string.Empty)
             + " : elle se consulte, mais ne se modifie plus et ne se supprime plus. L'administrateur doit d'abord la réouvrir.";
    }

    public static string MessageLotCloture(string designation)
    {
        return "Ce lot appartient à l'entrée n° " + designation
             + ", clôturée par l'administrateur : il ne peut plus être modifié. L'administrateur doit d'abord réouvrir l'entrée.";
    }

    /// <summary>
    /// Le numéro de l'entrée s'il est renseigné, son identifiant sinon.
    /// </summary>
    public static string Designation(int entreeId, string? numero)
    {
        // A blank number falls back to the id. For example, (42, "  ") gives "42" and (42, " F-12
        // ") gives "F-12".
        if (!string.IsNullOrWhiteSpace(numero))
        {
            return numero.Trim();
        }

        return entreeId.ToString();
    }

    /// <summary>
    /// Active le mode fusion pour la transaction en cours.
    /// </summary>
    public static Task AutoriserFusionAsync(DbContext db, CancellationToken ct = default)
    {
        // The third argument of set_config, true, limits the setting to the current transaction.
        // Without an open transaction it lasts only for this one statement, so call this after the
        // transaction has begun.
        return db.Database.ExecuteSqlRawAsync("SELECT set_config('dalvono.fusion', 'on', true);", ct);
    }
}
