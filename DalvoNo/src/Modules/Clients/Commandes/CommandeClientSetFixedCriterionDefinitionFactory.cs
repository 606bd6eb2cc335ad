/*
 * Supplies the fixed search criteria for the client-order journal: product name, client surname
 * and first name, the order's own client name, phone, status, and request date. The five text
 * fields start with Contains, while status and date keep the default operator.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Clients.Commandes;

/// <summary>
/// Critères de recherche fixes du journal des commandes clients.
/// </summary>
public class CommandeClientSetFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<CommandeClientSet>
{
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        // The dotted paths reach into the linked product and client. NomClient and Telephone
        // belong to the order itself, so an order can be matched by its stored name or phone.
        return new List<FixedCriterionDefinition>
        {
            new FixedCriterionDefinition("Produit.NomCommercial") { InitialOperator = SearchOperator.Contains },
            new FixedCriterionDefinition("Client.Nom") { InitialOperator = SearchOperator.Contains },
            new FixedCriterionDefinition("Client.Prenom") { InitialOperator = SearchOperator.Contains },
            new FixedCriterionDefinition("NomClient") { InitialOperator = SearchOperator.Contains },
            new FixedCriterionDefinition("Telephone") { InitialOperator = SearchOperator.Contains },
            new FixedCriterionDefinition("Statut"),
            new FixedCriterionDefinition("DateDemande"),
        };
    }
}
