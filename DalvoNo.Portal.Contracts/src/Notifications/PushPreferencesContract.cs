using System;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Notifications;

/// <summary>Préférences push d'une officine (vue espace pharmacie).</summary>
public record PreferencesOfficineDto(
    Guid OfficineId,
    string NomOfficine,
    bool SessionOuverte,
    bool SessionCloturee,
    bool RejetChifa,
    bool BordereauRegle,
    bool InstanceCreee,
    bool DigestQuotidien,
    int HeureDigest);

/// <summary>Décision vis-à-vis d'une invitation partenariat.</summary>
public record PartenariatDecideData(Guid PartenariatId, string DestinataireNom, bool Accepte, bool Retabli = false);
