/*
 * Builds the fixed search criteria for the Instances module by taking every definition the
 * VenteLibre factory returns and appending four more: the client's NSS and three further property
 * paths. The result list is sized once and filled through a span over its backing storage, so the
 * base entries keep their order at the front and the four new ones follow.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Modules.Sorties.Ventes;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DalvoNo.Modules.Sorties.Instances;

public class InstancesFixedCriterionDefinitionsFactory : FixedCriterionDefinitionsFactory<SortieVenteChifaSet>
{
    private VenteLibreFixedCriterionDefinitionsFactory _venteLibreFixedCriterionDefinitions;

    public InstancesFixedCriterionDefinitionsFactory(VenteLibreFixedCriterionDefinitionsFactory venteLibreFixedCriterionDefinitions)
    {
        _venteLibreFixedCriterionDefinitions = venteLibreFixedCriterionDefinitions;
    }

    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        List<FixedCriterionDefinition> fixedCriterionDefinitions = _venteLibreFixedCriterionDefinitions.GetFixedCriterionDefinitions();
        // Four is the number of definitions appended below; with 6 base definitions, count is 10
        // and the appended ones land at indexes 6 to 9.
        int count = 4 + fixedCriterionDefinitions.Count;
        List<FixedCriterionDefinition> list = new List<FixedCriterionDefinition>(count);
        // SetCount makes every slot addressable through the span, so each slot up to count must be
        // written before the list is returned.
        CollectionsMarshal.SetCount(list, count);
        Span<FixedCriterionDefinition> span = CollectionsMarshal.AsSpan(list);
        int index = 0;
        Span<FixedCriterionDefinition> baseSpan = CollectionsMarshal.AsSpan(fixedCriterionDefinitions);
        // This copies into the new list only, leaving the base factory's list unchanged; index
        // then points at the first slot to append.
        baseSpan.CopyTo(span.Slice(index, baseSpan.Length));
        index += baseSpan.Length;
        span[index] = new FixedCriterionDefinition("ClientSet.NSS");
        index++;
        span[index] = new FixedCriterionDefinition("HasRature");
        index++;
        span[index] = new FixedCriterionDefinition("IsControleMedical");
        index++;
        // This fills the last slot, index count - 1, so index needs no further increment.
        span[index] = new FixedCriterionDefinition("IsManqueCachetHopital");
        return list;
    }
}
