using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.Notes;
using DalvoNo.Modules.NomMarques.Repository;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.UserModule;
using DalvoNo.Modules.WindowsManagement;

namespace DalvoNo.Modules.NomMarques
{
    public class NomMarquesFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<NomMarque>
    {
        /// <summary>
        /// Criteria always offered in the brand-name search: text fields use Contains and the
        /// EstPrinceps flag uses Equal.
        /// </summary>
        public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
        {
            return new List<FixedCriterionDefinition>
            {
                new FixedCriterionDefinition(nameof(NomMarque.Nom)) { InitialOperator = SearchOperator.Contains },
                new FixedCriterionDefinition(nameof(NomMarque.Description)) { InitialOperator = SearchOperator.Contains },
                new FixedCriterionDefinition(nameof(NomMarque.EstPrinceps)) { InitialOperator = SearchOperator.Equal }
            };
        }
    }
    /// <summary>
    /// Registers no services and does nothing on initialisation.
    /// </summary>
    public class NomMarquesModule : IModule { public void OnInitialized(IContainerProvider containerProvider) { } }
}
