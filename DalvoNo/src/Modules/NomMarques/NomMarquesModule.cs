/*
 * Declares the fixed search criteria offered for NomMarque entities: name and description are
 * matched with Contains and the EstPrinceps flag with Equals. The IModule part's OnInitialized
 * does nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Core.Searching;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.NomMarques
{
    public class NomMarquesFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<NomMarque>
    {
        public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
        {
            // Each criterion is keyed by property name through nameof, so renaming a NomMarque
            // property updates it at compile time.
            return new List<FixedCriterionDefinition>
            {
                new FixedCriterionDefinition(nameof(NomMarque.Nom)) { InitialOperator = SearchOperator.Contains },
                new FixedCriterionDefinition(nameof(NomMarque.Description)) { InitialOperator = SearchOperator.Contains },
                new FixedCriterionDefinition(nameof(NomMarque.EstPrinceps)) { InitialOperator = SearchOperator.Equals }
            };
        }
    }
    public partial class NomMarquesModule : IModule { public void OnInitialized(IContainerProvider containerProvider) { } }
}
