/*
 * Supplies two fixed search criteria on the removal date, one starting as greater-than-or-equal
 * and one as less-than-or-equal. A search over expired-product removals therefore opens as a date
 * range.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DalvoNo.Modules.Stock.ProduitsPerimes
{
    public class ProduitsPerimesFixedCriterionDefinitionsFactory : FixedCriterionDefinitionsFactory<SortieProduitsPerimesSet>
    {
        public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
        {
            List<FixedCriterionDefinition> defs = new(2);
            // SetCount gives the list a length of 2 without adding items, so the span over its
            // backing array can be written by index.
            CollectionsMarshal.SetCount(defs, 2);
            Span<FixedCriterionDefinition> span = CollectionsMarshal.AsSpan(defs);
            span[0] = new FixedCriterionDefinition(nameof(SortieProduitsPerimesSet.Date)) { InitialOperator = SearchOperator.GreaterThanOrEqual };
            span[1] = new FixedCriterionDefinition(nameof(SortieProduitsPerimesSet.Date)) { InitialOperator = SearchOperator.LessThanOrEqual };
            return defs;
        }
    }
}
