/*
 * Plain data row for an attributes table: technical name, label, optional value and action text.
 */
namespace DalvoNo.Modules.Produits.Parapharmacie.PhotoSubmission;

/// <summary>Une ligne du tableau des attributs.</summary>
public class AttributResultItem
{
    public string NomTechnique { get; set; } = "";
    public string Label        { get; set; } = "";
    public string? Valeur      { get; set; }
    public string Action       { get; set; } = "";
}
