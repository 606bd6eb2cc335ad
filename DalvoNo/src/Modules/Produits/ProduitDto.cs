/*
 * Defines the summary product shape, keyed by a Guid through IPKable, plus the two nested shapes
 * the detail view uses: DCI data with its list fields and flags, and name/value attribute pairs.
 */
using DalvoNo.Core.Abstractions;
namespace DalvoNo.Modules.Produits;
public class ProduitDto : IPKable<Guid>
{
    public Guid Id { get; set; }
    public string? NomCommercial { get; set; }
    public string? CodeBarre { get; set; }
    public decimal QteStock { get; set; }
    public string? Type { get; set; }
    public string? FabricantNom { get; set; }
}

public class DCIDetailsDto
{
    public string? Nom { get; set; }
    public string? Code { get; set; }
    /// <summary>
    /// These three lists start empty rather than null, so a DCI with no entries can be enumerated
    /// directly.
    /// </summary>
    public List<string> IndicationsTherapeutiques { get; set; } = [];
    public List<string> Contraindications { get; set; } = [];
    public List<string> EffetsIndesirablesFrequents { get; set; } = [];
    public string? ModeAdministration { get; set; }
    public string? Posologie { get; set; }
    public string? Grossesse { get; set; }
    public string? Allaitement { get; set; }
    public bool NecessiteOrdonnance { get; set; }
    public bool EstStupefiant { get; set; }
    public bool EstPsychotrope { get; set; }
}

public class AttributValeurDto
{
    public string? NomAttribut { get; set; }
    public string? Valeur { get; set; }
}
