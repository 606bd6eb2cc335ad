namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>Une formule d'abonnement proposée au choix.</summary>
public record AdminFormuleChoixDto(
    int Id, string Nom, decimal PrixDzd, int DureeJours, bool Active, bool Essai);
