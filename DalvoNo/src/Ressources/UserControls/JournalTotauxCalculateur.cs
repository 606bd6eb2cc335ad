using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Ressources.UserControls;

/// <summary>
/// Calcule les sommes d'un journal sur son propre <see cref="AppDbContext"/>, indépendant
/// du DbContext principal de l'onglet.
/// </summary>
public static class JournalTotauxCalculateur
{
    /// <summary>
    /// Runs one SUM query per measure, in order, on a short-lived context from dbFactory, with no
    /// change tracking. A null predicate sums the whole table.
    /// </summary>
    public static async Task<List<JournalTotal>> SommesAsync<T>(
        System.Func<AppDbContext> dbFactory,
        Expression<System.Func<T, bool>>? predicat,
        params (string libelle, Expression<System.Func<T, decimal>> mesure)[] mesures)
        where T : class
    {
        var totaux = new List<JournalTotal>();
        try
        {
            // Disposed when the method returns, after every awaited sum has finished.
            using var db = dbFactory();
            var query = db.Set<T>().AsNoTracking().AsQueryable();
            if (predicat != null)
                query = query.Where(predicat);

            foreach (var (libelle, mesure) in mesures)
            {
                // Values are formatted "N2" using the current culture, for example 1234.5 becomes
                // "1 234,50" under French.
                var somme = await query.SumAsync(mesure);
                totaux.Add(new JournalTotal(libelle, somme.ToString("N2")));
            }
        }
        catch
        {
            // DB indisponible / arrêt : la barre de totaux est un affichage secondaire, non bloquant.
        }

        // On any failure, the totals computed so far are returned, possibly an empty list. The
        // exception is swallowed.
        return totaux;
    }
}
