/*
 * Search view model for Medicament that adds nothing to SearchViewModel; it only passes the
 * context factory and the optional fixed criteria to the base.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>Recherche dédiée au catalogue médicaments.</summary>
public class MedicamentCatalogueSearchViewModel : SearchViewModel<Medicament>
{
    public MedicamentCatalogueSearchViewModel(
        Func<ChifaOfficineContext> dbContextFactory,
        FixedCriterionDefinitionsFactory<Medicament>? fixedCriterionDefinitionsFactory = null)
        : base(dbContextFactory, fixedCriterionDefinitionsFactory)
    {
    }
}
