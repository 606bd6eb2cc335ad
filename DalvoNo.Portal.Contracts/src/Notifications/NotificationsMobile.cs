namespace DalvoNo.Portal.Contracts.Notifications;

// Contrats propres des notifications push (FCM).

/// <summary>Plateforme du jeton FCM — la valeur <b>numérique</b> est le wire (table <c>fcm_device</c>).</summary>
public enum PlateformeMobile
{
    /// <summary>
    /// The number is stored in the fcm_device table, so keep Android = 0 and IOS = 1 fixed.
    /// </summary>
    Android = 0,
    IOS = 1
}

/// <summary>
/// Types de notification — la valeur <b>numérique</b> est le wire.
/// </summary>
public enum TypeNotification
{
    /// <summary>
    /// The number is what goes on the wire, so append new types after 18 and never reuse or
    /// renumber a value.
    /// </summary>
    SessionOuverte = 0,
    SessionCloturee = 1,
    RejetChifa = 2,
    DigestQuotidien = 3,
    BordereauRegle = 4,
    InstanceCreee = 5,
    EchangePropose = 6,
    EchangeDecide = 7,
    /// <summary>Règle de seuil franchi (stock bas / rupture).</summary>
    StockSeuilAtteint = 8,
    /// <summary>
    /// These types have no comment, unlike the neighbours; their targets are not described here.
    /// </summary>
    MouvementProduit = 9,
    CarteChifaLue = 10,
    VenteSaisieManuelle = 11,
    /// <summary>Rapport périodique récurrent (Quotidien/Hebdo/Mensuel/Annuel).</summary>
    RapportPeriodique = 12,
    /// <summary>Invitation à un partenariat (cible = code lieu de l'invité).</summary>
    PartenariatInvite = 13,
    /// <summary>Réponse à un partenariat (cible = code lieu du demandeur).</summary>
    PartenariatDecide = 14,
    /// <summary>Alimentation/retrait de caisse (KPI temps réel).</summary>
    OperationCaisse = 15,
    /// <summary>Commande boutique en ligne reçue (alerte officine pro).</summary>
    CommandeBoutiqueRecue = 16,
    /// <summary>Avis du BackOffice (cible = id_crm).</summary>
    AvisControleMedical = 17,
    /// <summary>Facture chifa non importée depuis 2+ jours dans le compte relai.</summary>
    FactureChifaNonImportee = 18
}

/// <summary>Clés du payload push.</summary>
public static class ClesPayloadPush
{
    /// <summary>
    /// Payload keys are case-sensitive camelCase strings read by the mobile client.
    /// </summary>
    public const string Type = "type";
    public const string OfficineId = "officineId";
    public const string Route = "route";
}

/// <summary>Valeurs par défaut des préférences utilisateur (<c>fcm_notif_json</c>) — fusion additive.</summary>
public static class PreferencesDefauts
{
    /// <summary>
    /// The defaults are merged into the stored preferences without overwriting existing keys, so a
    /// user who never set a value gets these; SessionOuverte is the only one off by default.
    /// </summary>
    public const bool SessionOuverte = false;
    public const bool SessionCloturee = true;
    public const bool RejetChifa = true;
    public const bool BordereauRegle = true;
    public const bool InstanceCreee = true;
    public const bool DigestQuotidien = true;
    /// <summary>
    /// HeureDigest is a 24-hour hour, so 21 is 9 pm.
    /// </summary>
    public const int HeureDigest = 21;
    /// <summary>
    /// The quiet period crosses midnight, running from 22 to 7, so a check must test hour &gt;= 22
    /// or hour &lt; 7 rather than a single range.
    /// </summary>
    public const int HeureSilenceDebut = 22;
    public const int HeureSilenceFin = 7;
}
