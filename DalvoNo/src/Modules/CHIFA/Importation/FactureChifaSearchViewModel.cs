/*
 * Specializes the generic search view model for Facture, passing on the CHIFA context factory and
 * an optional fixed-criteria factory that may be left null.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.CHIFA.Models;
using System;

namespace DalvoNo.Modules.CHIFA.Importation;

public class FactureChifaSearchViewModel : SearchViewModel<Facture>
{
    public FactureChifaSearchViewModel(
        Func<ChifaOfficineContext> dbContextFactory,
        FixedCriterionDefinitionsFactory<Facture>? fixedCriterionDefinitionsFactory = null)
        : base(dbContextFactory, fixedCriterionDefinitionsFactory)
    {
    }
}
