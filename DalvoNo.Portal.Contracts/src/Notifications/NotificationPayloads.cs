namespace DalvoNo.Portal.Contracts.Notifications;

/// <summary>
/// Payload publie par TraitementCnasRecu sur le canal Redis "notifications:broadcast"
/// </summary>
public record FactureChifaNonImporteeData(
    string NumFact,
    DateTime DateFact,
    string Beneficiaire,
    decimal PartCaisse,
    decimal PartAssure,
    int NbLignes,
    int AgeJours,
    bool EnRetard,
    bool InstanceEnAttente,
    int NbTotalAImporter
);

/// <summary>
/// Payload publie par TraitementAvisControleMedical sur le canal Redis "notifications:broadcast"
/// NumFact est la clé d'idempotence — null uniquement si manquant dans l'avis CNAS
/// </summary>
public record AvisControleMedicalData(
    string? NumFact,
    DateTime? DateFact,
    int Decision,
    string DecisionLibelle,
    int? DecisionPrecedente,
    string Beneficiaire,
    string Lien,
    string? Telephone,
    string? TelephoneDe,
    string? Objet,
    int NbMedicaments,
    int NbAccordes,
    int NbRejetes,
    decimal? PartCnas
);

/// <summary>
/// Payload publie par TraitementCommandeBoutiqueRecu et TraitementPayerCommandeBoutiqueRecu
/// sur le canal Redis "notifications:broadcast"
/// </summary>
public record CommandeBoutiqueRecueData(
    Guid CommandeId,
    string Numero,
    string NomClient,
    string Telephone,
    int NbLignes,
    decimal MontantIndicatif
);

/// <summary>
/// Payload publie par TraitementPartenariatInvite sur le canal Redis "notifications:broadcast"
/// destine exclusivement aux admins connectes via SignalR (TargetPlatform = "Admin")
/// </summary>
public record PartenariatInviteData(
    Guid PartenariatId,
    string DemandeurNom,
    string DemandeurAdresse,
    string? Message
);
