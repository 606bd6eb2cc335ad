/*
 * Holds a product's full detail on top of the summary fields it inherits: optional DCI data,
 * registration, reimbursement and origin fields, and a list of named attribute values.
 */
namespace DalvoNo.Modules.Produits;
public class ProduitDetailsDto : ProduitDto
{
    public DCIDetailsDto? DCI { get; set; }
    /// <summary>
    /// Computed on each read, so it tracks any later change to DCI rather than a stored flag.
    /// </summary>
    public bool HasDCI => DCI != null;

    public string? Description { get; set; }
    public string? Dosage { get; set; }
    public string? Conditionnement { get; set; }
    public int NbrUnitesParConditionnement { get; set; }
    public string? CodeCNAS { get; set; }
    public string? NumeroEnregistrement { get; set; }
    public DateTime? DateEnregistrementInitial { get; set; }
    public DateTime? DateEnregistrementFinal { get; set; }
    public bool Remboursable { get; set; }
    public decimal? TauxRemboursement { get; set; }
    public bool EstGenerique { get; set; }
    public string? Pays { get; set; }
    public string? NomMarque { get; set; }

    public string? FormuleChimique { get; set; }
    public string? FormePhysique { get; set; }
    public string? UniteMesure { get; set; }
    /// <summary>
    /// Starts empty, so callers can enumerate without a null check.
    /// </summary>
    public List<AttributValeurDto> Attributs { get; set; } = [];
}
