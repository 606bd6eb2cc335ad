/*
 * Holds one AI response for vignette import and folds the responses of successive fragments into
 * one result.
 */
using DalvoNo.Modules.Core.AI;

namespace DalvoNo.Modules.Stock.LigneEntrees.ImportVignettes;

public class VignetteParseResult : IFragmentsIA<VignetteParseResult>
{
    public VignetteValidation Validation { get; set; } = new();
    public List<LigneVignetteDraft> LigneEntrees { get; set; } = new();

    /// <summary>
    /// Merging mutates and returns this instance. A single failing fragment makes IsInvoice or
    /// QualityOk false for the whole result, and the first non-blank DocumentType and RejectReason
    /// win. Lines are appended in call order.
    /// </summary>
    public VignetteParseResult FusionnerAvec(VignetteParseResult suivant)
    {
        if (suivant is null) return this;

        Validation.IsInvoice &= suivant.Validation.IsInvoice;
        Validation.QualityOk &= suivant.Validation.QualityOk;
        if (string.IsNullOrWhiteSpace(Validation.DocumentType))
            Validation.DocumentType = suivant.Validation.DocumentType ?? string.Empty;
        if (string.IsNullOrWhiteSpace(Validation.RejectReason))
            Validation.RejectReason = suivant.Validation.RejectReason ?? string.Empty;

        if (suivant.LigneEntrees is { Count: > 0 } lignes)
            LigneEntrees.AddRange(lignes); // l'ordre des pages est préservé

        return this;
    }

    /// <summary>
    /// Upper-cases the naming fields with invariant rules and turns null into empty, so later
    /// comparisons don't depend on case. Other fields, such as TexteBrut, stay as read.
    /// </summary>
    public void NormaliserCasse()
    {
        foreach (LigneVignetteDraft l in LigneEntrees)
        {
            l.NomCommercial = (l.NomCommercial ?? string.Empty).ToUpperInvariant();
            l.Dci = (l.Dci ?? string.Empty).ToUpperInvariant();
            l.Dosage = (l.Dosage ?? string.Empty).ToUpperInvariant();
            l.Forme = (l.Forme ?? string.Empty).ToUpperInvariant();
            l.Conditionnement = (l.Conditionnement ?? string.Empty).ToUpperInvariant();
        }
    }
}
