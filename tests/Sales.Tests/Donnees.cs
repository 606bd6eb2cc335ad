using DalvoNo.Models;
using Microsoft.EntityFrameworkCore;

namespace Sales.Tests;

/// <summary>The least a sale needs in the database: a till workstation, an open session and the sale.</summary>
internal static class Donnees
{
    public static async Task<int> VenteLibreAsync(Func<DbContext> fabrique, decimal totalNet = 500m)
    {
        using var db = fabrique();
        var poste = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC test", NomCaisse = "Caisse 1", IsCaisse = true };
        var session = new SessionSet { PosteSet = poste, DateOuverture = DateTime.Now };
        var vente = new SortieVenteLibreSet { SessionSet = session, Date = DateTime.Now, TotalSortie = totalNet, TotalNet = totalNet };
        db.Add(vente);
        await db.SaveChangesAsync();
        return vente.Id;
    }
}
