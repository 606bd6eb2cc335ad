/*
 * Flat row model for a DCI interaction. It implements IPKable<int> through Id and holds copies of
 * the interaction's fields. The two DCI names start empty and are filled in afterwards by the view
 * model rather than by the projection.
 */
using DalvoNo.Core.Abstractions;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Modules.Produits.DCIInteractions;

public class DCIInteractionDto : IPKable<int>
{
    public int     Id                  { get; set; }
    public int     DCIAId              { get; set; }
    public int     DCIBId              { get; set; }
    public InteractionSeverity Severity { get; set; }

    /// <summary>
    /// These stay empty until HydrateDciNames runs and then hold either the DCI name or the "#id"
    /// fallback.
    /// </summary>
    public string DCIANom { get; set; } = string.Empty;
    public string DCIBNom { get; set; } = string.Empty;
    public string Description          { get; set; } = string.Empty;
    public string Mecanisme            { get; set; } = string.Empty;
    public string ConsequenceClinique  { get; set; } = string.Empty;
    public string ConduiteATenir       { get; set; } = string.Empty;
    public string Alternative                   { get; set; } = string.Empty;
    public ContexteInteraction Contexte { get; set; }
    public string DelaiRespectMin       { get; set; } = string.Empty;
    public string? SourceEnrichissement { get; set; }
}
