/*
 * Parameterised beneficiary search that adds nothing to the generic search. It passes the context
 * factory and the optional fixed-criteria factory, null when omitted, to the base.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Exploration
{
    /// <summary>
    /// ViewModel de recherche paramétrable des bénéficiaires CHIFA.
    /// </summary>
    public class BeneficiaireSearchViewModel : SearchViewModel<Beneficiaire>
    {
        public BeneficiaireSearchViewModel(
            Func<ChifaOfficineContext> dbContextFactory,
            FixedCriterionDefinitionsFactory<Beneficiaire> fixedCriterionDefinitionsFactory = null)
            : base(dbContextFactory, fixedCriterionDefinitionsFactory)
        {
        }
    }
}
