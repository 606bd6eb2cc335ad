using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Notifications;

/// <summary>
/// Payload d'une notification d'opération de caisse. Les détails du
/// montant, motif, client et poste sont dans le payload pour permettre
/// l'affichage immédiat.
/// </summary>
public record OperationCaisseData(
    int OperationId,
    string Motif,
    string MotifLibelle,
    string Sens,
    decimal Montant,
    decimal MontantTPE,
    string Client,
    string Employe,
    string? Poste,
    string Observation);
