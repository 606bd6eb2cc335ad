using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// apk mobile : 1 règle de notification à enregistrer.
/// Compose côté mobile depuis les sections NotificationSettingsViewModel.
/// </summary>
/// <param name="Type">Type de règle (Trx, Stock, StockDormant, RapportVente, RapportStock, AlerteSystemeCritique).</param>
/// <param name="Actif">True = règle active. False = mute côté utilisateur.</param>
/// <param name="ParTelegram">Canal de livraison Telegram.</param>
/// <param name="ParPush">Canal de livraison Push (notification système apk).</param>
/// <param name="Periodicite">Pour rapports : Quotidien / Hebdo / Mensuel. Null pour alertes temps réel.</param>
/// <param name="HeureEnvoi">Heure d'envoi 0-23. Ignorée pour alertes temps réel.</param>
/// <param name="SeuilPersonnalise">Seuil personnalisé optionnel (ex : Trx AntiHop > 25 trx/h).</param>
/// <param name="Cibles">Scope : configs / branches / users visés. Vide = global.</param>
public record RegleNotificationAEnregistrer(
    TypeRegleNotificationMobile Type,
    bool Actif,
    bool ParTelegram,
    bool ParPush,
    PeriodiciteRapportMobile? Periodicite,
    int HeureEnvoi,
    decimal? SeuilPersonnalise,
    IReadOnlyList<CibleRegleDto> Cibles);

/// <summary>Request body PUT /api/mobile/notifications/rules.</summary>
public record EnregistrerReglesNotificationRequest(
    IReadOnlyList<RegleNotificationAEnregistrer> Regles);

/// <summary>
/// Réponse PUT. NbReglesActives + Muettes synthétiques pour la toast apk
/// (ex : "3 actives, 2 muettes" — informe l'utilisateur de l'état global).
/// </summary>
public record ReglesEnregistreesDto(
    int NbReglesActives,
    IReadOnlyList<TypeRegleNotificationMobile> Muettes);

/// <summary>Requête de recherche pour autocomplete cible mobile.</summary>
/// <param name="TypeCible">Type de cible ciblée (Config / Branche / User).</param>
/// <param name="Q">Query (préfixe matché case-insensitive). Vide/null = top N alphabétique.</param>
/// <param name="Max">Taille max du résultat. Défaut 25.</param>
public record RechercheCibleNotificationRequest(
    TypeCibleNotificationMobile TypeCible,
    string? Q = null,
    int Max = 25);

/// <summary>
/// 1 cible proposée. CleCible = IdConfig (string) pour Config,
/// Email (string) pour User, CodeSuffixe (string) pour Branche.
/// </summary>
public record CibleProposeeDto(string CleCible, string Libelle, string? Complement);
