/*
 * Supplies the fixed search criteria for SPMedicament. Each criterion names a dot-separated
 * property path and, where it makes sense, an initial operator: exact match for codes and
 * substring match for text. Three of the criteria reach past the medicine itself to the clients it
 * was sold to.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Medicaments;

public class MedicamentsFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<SPMedicament>
{
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        // The path runs from a medicine through its entry lines, then their exit lines, then the
        // exit as a SortieVenteSetBase, and ends at that sale's client. The literal
        // "Sortie(SortieVenteSetBase)" segment is not checked by nameof, so renaming that member
        // would not raise a compile error.
        const string adherent = nameof(SPMedicament.LigneEntrees) + "."
                              + nameof(LigneEntreeSet.LigneSortieSets) + "."
                              + "Sortie(SortieVenteSetBase)" + "."
                              + nameof(SortieVenteSetBase.ClientSet);

        // Remboursable and EstGenerique set no InitialOperator and keep the default. The last
        // three entries append Nom, Prenom or NSS to the client path, so a medicine matches when
        // any of its sales went to a matching client.
        return
        [
            new(nameof(SPMedicament.NomCommercial))     { InitialOperator = SearchOperator.Contains },
            new(nameof(SPMedicament.CodeBarre))         { InitialOperator = SearchOperator.Equals },
            new(nameof(SPMedicament.Dosage))            { InitialOperator = SearchOperator.Contains },
            new($"{nameof(SPMedicament.DCI)}.{nameof(SPMedicament.DCI.Nom)}")   { InitialOperator = SearchOperator.Contains },
            new($"{nameof(SPMedicament.Fabricant)}.{nameof(SPMedicament.Fabricant.Nom)}")   { InitialOperator = SearchOperator.Contains },
            new(nameof(SPMedicament.CodeCNAS))          { InitialOperator = SearchOperator.Equals },
            new(nameof(SPMedicament.Description))       { InitialOperator = SearchOperator.Contains },
            new(nameof(SPMedicament.Pays))              { InitialOperator = SearchOperator.Contains },
            new(nameof(SPMedicament.Remboursable)),
            new(nameof(SPMedicament.EstGenerique)),
            new($"{adherent}.{nameof(ClientSet.Nom)}")     { InitialOperator = SearchOperator.Contains },
            new($"{adherent}.{nameof(ClientSet.Prenom)}")  { InitialOperator = SearchOperator.Contains },
            new($"{adherent}.{nameof(ClientSet.NSS)}")     { InitialOperator = SearchOperator.Contains }
        ];
    }
}
