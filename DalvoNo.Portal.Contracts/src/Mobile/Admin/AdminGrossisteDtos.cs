namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>Un grossiste tel que l'admin le voit : l'annuaire enrichi des proxys d'engagement
/// (le grossiste n'a pas de compte, l'admin opère au téléphone contre sa liste).</summary>
public record AdminGrossisteResumeDto(
    int Id,
    string Nom,
    string NomNormalise,
    string Contact,
    string Telephone,
    string Wilayas,
    int OffresEnCours,
    int Retraits90j,
    int Signalements90j,
    bool AutoriseVitrine,
    bool Actif,
    DateTime? SuspenduJusquAuUtc,
    string? MotifSuspension);

/// <summary>Saisie d'un grossiste (créé ou corrigé) par un admin : contact appelable et départements livrés obligatoires,
/// les autres coordonnées facultatives.</summary>
public record AdminGrossisteSaisieRequest(
    string Nom,
    string Telephone,
    string Contact,
    string Wilayas,
    string? RC = null, string? NIF = null, string? Email = null, string? Adresse = null);

/// <summary>
/// Returned after a wholesaler is created: carries only the new entry's Id, so any other field the
/// caller wants to show must come from its own request or a later read.
/// </summary>
public record AdminGrossisteCreeDto(int Id);
