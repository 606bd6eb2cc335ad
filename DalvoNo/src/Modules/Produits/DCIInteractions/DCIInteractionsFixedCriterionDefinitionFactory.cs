/*
 * Supplies the fixed search criteria for DCI interactions. They cover the two DCI names, reached
 * through the DCIA and DCIB navigation properties, plus the description, mechanism and clinical
 * consequence. Each criterion starts with the Contains operator.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Modules.Produits.DCIInteractions;

public class DCIInteractionsFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<DCIInteraction>
{
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        return new()
        {
            new("DCIA.Nom"){
                InitialOperator = SearchOperator.Contains},
            new("DCIB.Nom"){
                InitialOperator = SearchOperator.Contains},
            new("Description"){
                InitialOperator = SearchOperator.Contains},
            new("Mecanisme"){
                InitialOperator = SearchOperator.Contains},
            new("ConsequenceClinique"){
                InitialOperator = SearchOperator.Contains},
        };
    }
}
