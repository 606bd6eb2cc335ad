/*
 * Sets up the entry-line search: the module does nothing on initialization, and the factory
 * supplies the fixed criteria, with prefix matching on product name and lot, exact barcode, and
 * bounds on expiration.
 */
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Models;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.Stock.Inventaires;

namespace DalvoNo.Modules.Stock.LigneEntrees;

public partial class LigneEntreesModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {

    }
}

public class LigneEntreesFixedCriterionDefinitionsFactory : FixedCriterionDefinitionsFactory<LigneEntreeSet>
{
    /// <summary>
    /// Expiration appears twice, with &gt;= and &lt;=, so the two criteria together give a date
    /// range.
    /// </summary>
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        // Each criterion names a property path on LigneEntreeSet, and the dotted one reaches the
        // related product's name.
        var operators = new List<FixedCriterionDefinition> {
            new("Produit.NomCommercial")
            {
                InitialOperator = SearchOperator.StartsWith
            },
            new("CodeBarre")
            {
                InitialOperator = SearchOperator.Equals
            },
            new("Lot")
            {
                InitialOperator = SearchOperator.StartsWith
            },
            new("Expiration")
            {
                InitialOperator = SearchOperator.GreaterThanOrEqual
            },
            new("Expiration")
            {
                InitialOperator = SearchOperator.LessThanOrEqual
            }
        };
        // A new list is built on every call, so changing it does not affect later calls.
        return operators;
    }
}
