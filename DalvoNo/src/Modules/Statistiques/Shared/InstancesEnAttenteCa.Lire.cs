using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Statistiques.Shared;

public sealed partial class InstancesEnAttenteCa
{
    /// <summary>
    /// Instances CHIFA saisies entre les clés du et au (yyyyMMdd, bornes incluses) et pas encore
    /// réglées : leur nombre et le montant de leurs lignes, hors chiffre d'affaires.
    /// </summary>
    public static async Task<InstancesEnAttenteCa> LireAsync(
        Func<AppDbContext> factory, int du, int au, CancellationToken ct = default)
    {
        var debut = DeCle(du);
        var fin = DeCle(au).AddDays(1);
        using var ctx = factory();
        var enAttente = ctx.SortieVenteChifaSets.AsNoTracking()
            .Where(s => s.IsInstance && !s.IsInstanceReglee && s.Date >= debut && s.Date < fin);
        return new()
        {
            Nb = await enAttente.CountAsync(ct),
            Montant = await enAttente.SelectMany(s => s.LigneSortieSets).SumAsync(l => l.TotalVente, ct)
        };
    }
}
