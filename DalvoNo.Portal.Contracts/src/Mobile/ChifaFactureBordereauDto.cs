namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Ligne de la liste « Détail des factures » d'un bordereau (MAF_Dxfact) : montants CHIFA
/// et assuré, beneficiaire.
/// </summary>
public record ChifaFactureBordereauDto(
    string NumFact,
    DateTime? DateFact,
    string? NumAssure,
    string? Beneficiaire,
    decimal MontFact,
    decimal MontAs);
