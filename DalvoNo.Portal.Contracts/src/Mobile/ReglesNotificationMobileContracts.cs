using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Cible d'une règle, prête pour affichage mobile.</summary>
public record CibleRegleDto(TypeCibleNotificationMobile TypeCible, string CleCible, string Libelle);

/// <summary>
/// Règle enrichie côté serveur : le mobile n'a ni à la deviner, ni à la reconstruire. Les champs
/// <c>Est...</c> indiquent quel rendu adopter ; <c>AccepteCibles</c> dit si la règle peut porter
/// des cibles ; les périodicités/seuils sont renseignés seulement pour les règles qui les utilisent.
/// </summary>
public record RegleNotificationDto(
    TypeRegleNotificationMobile Type,
    string Titre,
    string Description,
    bool Actif,
    bool ParTelegram,
    bool ParPush,
    bool AccepteCibles,
    TypeCibleNotificationMobile? TypeCible,
    bool EstRapport,
    bool EstSeuil,
    bool EstOperationCaisse,
    PeriodiciteRapportMobile? Periodicite,
    int HeureEnvoi,
    decimal? SeuilPersonnalise,
    IReadOnlyList<CibleRegleDto> Cibles);

/// <summary>Motif d'alerte de caisse proposé par le serveur (référentiel du module).</summary>
public record MotifCaisseOptionDto(string Cle, string Libelle);

/// <summary>Écran complet des notifications utilisateur, motifs et état Telegram compris.</summary>
public record ReglesNotificationResponse(
    IReadOnlyList<RegleNotificationDto> Regles,
    IReadOnlyList<MotifCaisseOptionDto> MotifsCaisse,
    bool ChatTelegramConfigure);
