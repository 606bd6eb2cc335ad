/*
 * Binds the generic repository to Facture entities keyed by string, handing the CHIFA context
 * factory to the base class.
 */
using DalvoNo.Core.DataAccess;
using DalvoNo.Modules.CHIFA.Models;
using System;

namespace DalvoNo.Modules.CHIFA.Importation;

/// <summary>
/// Repository des factures CHIFA
/// </summary>
public class FactureChifaRepository : Repository<Facture, string>
{
    public FactureChifaRepository(Func<ChifaOfficineContext> dbContextFactory)
        : base(dbContextFactory)
    {
    }
}
