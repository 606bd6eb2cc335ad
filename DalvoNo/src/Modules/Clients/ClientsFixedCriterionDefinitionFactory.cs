/*
 * Defines the client list's fixed search fields: three on the client record itself, and two
 * reached through its sales lines down to a product's commercial name and a barcode.
 */
using System.Collections.Generic;
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Clients;

/// <summary>
/// Fixed search fields for the customer list, each starting with the StartsWith operator.
/// </summary>
public class ClientsFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<ClientSet>
{
    /// <summary>
    /// Each call builds a fresh list, so a caller can change the definitions without affecting
    /// later calls.
    /// </summary>
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        // The two nested fields are dotted paths built from nameof, such as
        // "SortieBases.LigneSortieSets.LigneEntreesSet.CodeBarre", so renaming a model property
        // changes the path with it.
        return
        [
            new FixedCriterionDefinition(nameof(ClientSet.Nom))
            {
                // StartsWith matches prefixes. For example, "Ben" finds "Benali" but not "Abben".
                InitialOperator = SearchOperator.StartsWith
            },
            new FixedCriterionDefinition(nameof(ClientSet.Prenom))
            {
                InitialOperator = SearchOperator.StartsWith
            },
            new FixedCriterionDefinition(nameof(ClientSet.NSS))
            {
                InitialOperator = SearchOperator.StartsWith
            },
            new FixedCriterionDefinition($"{nameof(ClientSet.SortieBases)}.{nameof(SortieVenteSetBase.LigneSortieSets)}.{nameof(LigneSortieSet.LigneEntreesSet)}.{nameof(LigneEntreeSet.Produit)}.{nameof(ProduitSet.NomCommercial)}")
            {
                InitialOperator = SearchOperator.StartsWith
            },
            new FixedCriterionDefinition($"{nameof(ClientSet.SortieBases)}.{nameof(SortieVenteSetBase.LigneSortieSets)}.{nameof(LigneSortieSet.LigneEntreesSet)}.{nameof(LigneEntreeSet.CodeBarre)}")
            {
                InitialOperator = SearchOperator.StartsWith
            }
        ];
    }
}
