namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>Données utiles au formulaire d'enregistrement d'un paiement (officines + formules).</summary>
public record AdminPaiementFormulaireDto(
    IReadOnlyList<AdminPaiementOfficineDto> Officines,
    IReadOnlyList<AdminFormuleChoixDto> Formules);

/// <summary>Enregistrement d'un paiement.</summary>
public record AdminPaiementRequest(
    Guid PharmacieId,
    int PlanId,
    decimal Montant,
    DateOnly DatePaiement,
    string? Reference,
    string? Note);

/// <summary>Correction d'un paiement (formule, montant, date, référence, note).</summary>
public record AdminPaiementCorrectionRequest(
    int PlanId,
    decimal Montant,
    DateOnly DatePaiement,
    string? Reference,
    string? Note);

/// <summary>Détail d'un paiement avec sa note, son historique et les formules disponibles.</summary>
public record AdminPaiementDetailDto(
    AdminPaiementLigneDto Paiement,
    string? Note,
    string? PosteHistorique,
    DateTime EnregistreLeUtc,
    DateOnly? ValiditeOfficine,
    IReadOnlyList<AdminFormuleChoixDto> Formules);

/// <summary>Résultat d'un enregistrement ou d'une correction de paiement.</summary>
public record AdminPaiementResultatDto(string Message, long PaiementId, Guid PharmacieId, DateOnly? ValiditeOfficine);
