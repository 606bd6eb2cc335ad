namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Ligne de la vue récapitulative des avoirs clients : un client avec son solde.
/// </summary>
public record ClientJournalDto(
    int    Id,
    string Nom,
    string Prenom,
    string DateNaissance,
    string Nss,
    string Rang,
    string Telephone,
    string Email,
    decimal Solde,
    bool   EstTiersPayant,
    bool   Actif,
    int    NbNotes = 0
);
