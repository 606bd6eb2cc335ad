using System;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Statistiques.GrandLivre;

/// <summary>
/// Balance comptable mappee sur le plan SCF.
/// </summary>
public class GrandLivreRepository
{
    private readonly Func<AppDbContext> _factory;

    public GrandLivreRepository(Func<AppDbContext> dbContextFactory)
    {
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    /// <summary>
    /// Example: day 5 of month 3 of year Y gives Y*10000 + 305.
    /// </summary>
    public static int DateKey(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;
}
