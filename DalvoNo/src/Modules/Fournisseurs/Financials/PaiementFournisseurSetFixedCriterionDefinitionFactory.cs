/*
 * Lists the fixed search criteria offered for supplier payments: supplier name and employee name,
 * reached through navigation properties as dotted paths such as "Fournisseur.Nom", plus payment
 * date and payment mode.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using System.Collections.Generic;

namespace DalvoNo.Modules.Fournisseurs.Financials
{
    public class PaiementFournisseurSetFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<PaiementFournisseurSet>
    {
        public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
        {
            return [
                new(nameof(PaiementFournisseurSet.Fournisseur)+"."+nameof(FournisseurSet.Nom)),

                new(nameof(PaiementFournisseurSet.EmployeSet)+"."+nameof(EmployeSet.Nom)),

                new(nameof(PaiementFournisseurSet.DatePaiement)),

                new(nameof(PaiementFournisseurSet.ModePaiement)),
                ];
        }

    }
}
