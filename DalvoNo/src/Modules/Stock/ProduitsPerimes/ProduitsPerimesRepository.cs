using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Modules.Stock.ProduitsPerimes;

/// <summary>
/// Accès aux sorties de produits périmés (journal et relecture d'une sortie).
/// </summary>
public class ProduitsPerimesRepository : Repository<SortieProduitsPerimesSet>
{
    public ProduitsPerimesRepository(Func<DbContext> dbContextFactory) : base(dbContextFactory)
    {
    }
}
