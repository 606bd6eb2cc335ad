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
        // The over-the-counter criteria come first and keep their order; the four insurance
        // criteria follow them.
        List<FixedCriterionDefinition> fixedCriterionDefinitions = _venteLibreFixedCriterionDefinitions.GetFixedCriterionDefinitions();
        // Capacity is the base count plus the four appended criteria; with 6 base criteria the
        // list holds 10.
        int num = 4 + fixedCriterionDefinitions.Count;
        List<FixedCriterionDefinition> list = new List<FixedCriterionDefinition>(num);
        // SetCount makes every slot addressable through the span, so each slot up to num must be
        // written before the list is returned.
        CollectionsMarshal.SetCount(list, num);
        Span<FixedCriterionDefinition> span = CollectionsMarshal.AsSpan(list);
        int num2 = 0;
        Span<FixedCriterionDefinition> span2 = CollectionsMarshal.AsSpan(fixedCriterionDefinitions);
        span2.CopyTo(span.Slice(num2, span2.Length));
        num2 += span2.Length;
        span[num2] = new FixedCriterionDefinition("ClientSet.NSS");
        num2++;
        span[num2] = new FixedCriterionDefinition("HasRature");
        num2++;
        span[num2] = new FixedCriterionDefinition("IsControleMedical");
        num2++;
        // This fills the last slot, index num - 1, so num2 needs no further increment.
        span[num2] = new FixedCriterionDefinition("IsManqueCachetHopital");
        return list;
    }
}
