/*
 * Search view model over CM invoices. It passes the context factory and the optional fixed
 * criteria factory straight to the base class, with null when no criteria factory is given.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Modules.CHIFA.Models;
using EntiteFact = DalvoNo.Modules.CHIFA.Models.FactureCm;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>Recherche liste des factures CM.</summary>
public class FactureCmSearchViewModel : SearchViewModel<EntiteFact>
{
    public FactureCmSearchViewModel(Func<ChifaOfficineContext> dbContextFactory,
        FixedCriterionDefinitionsFactory<EntiteFact>? fixedCriterionDefinitionsFactory = null)
        : base(dbContextFactory, fixedCriterionDefinitionsFactory)
    {
    }
}
