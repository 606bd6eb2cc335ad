namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Corps d'enregistrement de la configuration des notifications admin :
/// adresse e-mail, toggles par type d'e-mail, intervalle et portée des
/// e-mails publicitaires, téléphone commercial.
/// </summary>
public record AdminNotificationsRequest(
    string Email,
    bool EmailActivationActif,
    bool EmailEssaiJ7Actif,
    bool EmailEssaiJ1Actif,
    bool EmailRelanceInstallationActif,
    bool EmailDecouverteActif,
    bool EmailPublicitaireActif,
    bool EmailOffresHebdoActif,
    int EmailPublicitaireIntervalleJours,
    bool EmailPublicitaireEssaiSeulement,
    string TelephoneCommercial);
