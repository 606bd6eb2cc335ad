/*
 * A bordereau search that passes the context factory and optional fixed criteria to the generic
 * SearchViewModel.
 */
using System;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Exploration
{
    public class BordereauSearchViewModel(Func<ChifaOfficineContext> dbContextFactory, FixedCriterionDefinitionsFactory<Bordereau> fixedCriterionDefinitionsFactory = null)
        : SearchViewModel<Bordereau>(dbContextFactory, fixedCriterionDefinitionsFactory)
    {
    }
}
