/*
 * Supplies the fixed search criteria for services: a single criterion on Nom that starts with the
 * Contains operator.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using System.Collections.Generic;

namespace DalvoNo.Modules.Produits.Services;

public class ServicesFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<ServicePharmacieSet>
{
	public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions() =>
	[
		new FixedCriterionDefinition("Nom")
		{
			InitialOperator = SearchOperator.Contains
		}
	];
}
