using System;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Inventaires;

/// <summary>
/// Uses only the base repository's operations for InventairesSet.
/// </summary>
public class InventaireRepository(Func<DbContext> dbContextFactory) : Repository<InventairesSet>(dbContextFactory)
{
}
