using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Notifications;

/// <summary>
/// Payload d'une notification de rapport périodique : périodicité,
/// période, CA, marge, nombre de ventes, panier moyen et ruptures.
/// </summary>
public record RapportPeriodiqueData(
    string Periodicite,
    string Periode,
    decimal CA,
    decimal Marge,
    int NbVentes,
    decimal PanierMoyen,
    int Ruptures);
