namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Réponse de lecture de la configuration des notifications admin :
/// adresses e-mail, toggles par type d'e-mail, intervalle et portée des
/// e-mails publicitaires, téléphones, intervalles min / max en jours,
/// nombre de désabonnés, dernière modification et aperçu des
/// destinataires effectifs.
/// </summary>
public record AdminNotificationsDto(
    string NouveauClientEmail,
    string EmailConfigRepli,
    bool EmailActivationActif,
    bool EmailEssaiJ7Actif,
    bool EmailEssaiJ1Actif,
    bool EmailRelanceInstallationActif,
    bool EmailDecouverteActif,
    bool EmailPublicitaireActif,
    bool EmailOffresHebdoActif,
    int EmailPublicitaireIntervalleJours,
    bool EmailPublicitaireEssaiSeulement,
    string TelephoneCommercial,
    string TelephoneParDefaut,
    int IntervalleMinJours,
    int IntervalleMaxJours,
    int NbDesabonnes,
    DateTime? ModifieLeUtc,
    string? ModifiePar,
    IReadOnlyList<string> DestinatairesEffectifs,
    int NbEmailsApercu);
