using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Notifications;

/// <summary>
/// Payload d'une notification de lecture de carte CHIFA : numéro de
/// sécurité sociale, nom et date de lecture.
/// </summary>
public record CarteChifaLueData(
    string Nss,
    string Nom,
    DateTime Le);
