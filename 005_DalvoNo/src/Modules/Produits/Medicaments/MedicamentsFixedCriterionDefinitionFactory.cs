using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Medicaments;

public class MedicamentsFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<SPMedicament>
{
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        // Path from a medicine through its stock entries and outgoing lines to the client of a
        // sale. The parenthesised segment narrows Sortie to SortieVenteSetBase, so only sales
        // reach a client.
        const string adherent = nameof(SPMedicament.LigneEntrees) + "."
                              + nameof(LigneEntree.LigneSortieSets) + "."
                              + "Sortie(SortieVenteSetBase)" + "."
                              + nameof(SortieVenteSetBase.ClientSet);

        // Names and descriptions start with a contains match, codes with an exact match. The two
        // boolean flags start with no operator.
        return
        [
            new(nameof(SPMedicament.NomCommercial))     { InitialOperator = SearchOperator.CONTAINS },
            new(nameof(SPMedicament.CodeBarre))         { InitialOperator = SearchOperator.EQUAL },
            new(nameof(SPMedicament.Dosage))            { InitialOperator = SearchOperator.CONTAINS },
            new($"{nameof(SPMedicament.DCI)}.{nameof(SPMedicament.DCI.Nom)}")   { InitialOperator = SearchOperator.CONTAINS },
            new($"{nameof(SPMedicament.Fabricant)}.{nameof(SPMedicament.Fabricant.Nom)}")   { InitialOperator = SearchOperator.CONTAINS },
            new(nameof(SPMedicament.CodeCNAS))          { InitialOperator = SearchOperator.EQUAL },
            new(nameof(SPMedicament.Description))       { InitialOperator = SearchOperator.CONTAINS },
            new(nameof(SPMedicament.Pays))              { InitialOperator = SearchOperator.CONTAINS },
            new(nameof(SPMedicament.Remboursable))      { InitialOperator = SearchOperator.NONE },
            new(nameof(SPMedicament.EstGenerique))      { InitialOperator = SearchOperator.NONE },
            new($"{adherent}.{nameof(Client.Nom)}")     { InitialOperator = SearchOperator.CONTAINS },
            new($"{adherent}.{nameof(Client.Prenom)}")  { InitialOperator = SearchOperator.CONTAINS },
            new($"{adherent}.{nameof(Client.NSS)}")     { InitialOperator = SearchOperator.CONTAINS }
        ];
    }
}
