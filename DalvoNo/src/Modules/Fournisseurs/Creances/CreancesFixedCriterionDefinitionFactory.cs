using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.Creances;

/// <summary>
/// Critères de recherche fixes de l'état des créances fournisseurs : le nom du fournisseur, puis deux
/// bornes sur l'échéance.
/// </summary>
public class CreancesFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<EntreeFournisseurSet>
{
    /// <summary>
    /// The two criteria on Echeance are separate entries on the same field: one with a strict
    /// "later than" bound and one with an inclusive bound. Each stays its own criterion in the
    /// search panel.
    /// </summary>
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
        => [
            new FixedCriterionDefinition(nameof(EntreeFournisseurSet.Fournisseur) + "." + nameof(FournisseurSet.Nom))
            {
                // Defaults to a partial match on the supplier name, not an exact match.
                InitialOperator = SearchOperator.Contains,
            },
            new FixedCriterionDefinition("Echeance")
            {
                InitialOperator = SearchOperator.GreaterThan,
            },
            new FixedCriterionDefinition("Echeance")
            {
                InitialOperator = SearchOperator.GreaterThanOrEqual,
            },
        ];
}
