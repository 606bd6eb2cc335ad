namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// État du bot Telegram tel qu'affiché à l'admin : a-t-il un jeton, d'où vient-il, quelles alertes partent ce mois.
/// </summary>
/// <param name="Etat">État courant du bot.</param>
/// <param name="BotUsername">Nom d'utilisateur Telegram du bot (sans le @), ou null.</param>
/// <param name="JetonEnBase">Vrai si un jeton a été enregistré via l'interface.</param>
/// <param name="VientDeLEnvironnement">Vrai si le jeton utilisé vient de la configuration.</param>
/// <param name="VerifieLeUtc">Date de la dernière vérification du jeton, ou null.</param>
/// <param name="ModifiePar">Identifiant de la dernière personne qui a touché au jeton.</param>
/// <param name="AlertesCeMois">Combien d'alertes Telegram ont été envoyées depuis le 1er du mois en cours.</param>
/// <param name="OfficinesAvecBotPropre">Combien d'officines utilisent leur propre bot.</param>
public record AdminTelegramDto(
    AdminTelegramEtat Etat,
    string? BotUsername,
    bool JetonEnBase,
    bool VientDeLEnvironnement,
    DateTime? VerifieLeUtc,
    string? ModifiePar,
    int AlertesCeMois,
    int OfficinesAvecBotPropre);

/// <summary>
/// Jeton Telegram saisi ou collé par l'admin, soumis au serveur.
/// </summary>
/// <param name="Jeton">Jeton brut.</param>
public record AdminTelegramJetonRequest(string Jeton);

/// <summary>
/// Retour d'une action sur le bot (enregistrer le jeton, le retirer).
/// </summary>
/// <param name="Ok">Vrai si l'opération est passée.</param>
/// <param name="Message">Message court affichable tel quel.</param>
/// <param name="Etat">Nouvel état du bot.</param>
public record AdminTelegramActionDto(bool Ok, string Message, AdminTelegramDto Etat);
