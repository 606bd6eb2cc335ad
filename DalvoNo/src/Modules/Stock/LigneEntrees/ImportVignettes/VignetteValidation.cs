/*
 * Verdict the AI returns for the images. Both flags start true, and merging ANDs them across
 * fragments.
 */
namespace DalvoNo.Modules.Stock.LigneEntrees.ImportVignettes;

public class VignetteValidation
{
    public bool IsInvoice { get; set; } = true;
    public bool QualityOk { get; set; } = true;
    public string DocumentType { get; set; } = string.Empty;
    public string RejectReason { get; set; } = string.Empty;
}
