using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Notifications;

/// <summary>Inscription d'un appareil mobile pour l'envoi des notifications push.</summary>
public record EnregistrerAppareilRequest(string Token, PlateformeMobile Plateforme, string? AppVersion = null);

/// <summary>Préférences notifications (mode silence + officines de l'utilisateur).</summary>
public record PreferencesResponse(
    IReadOnlyList<PreferencesOfficineDto> Officines,
    int HeureSilenceDebut,
    int HeureSilenceFin);

/// <summary>Retrait d'un appareil.</summary>
public record OublierAppareilRequest(string Token);
