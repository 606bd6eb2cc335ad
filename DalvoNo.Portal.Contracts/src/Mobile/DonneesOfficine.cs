namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Enveloppe commune des réponses du téléphone : la donnée demandée, son
/// origine et l'instant du calcul.
/// </summary>
public record DonneesOfficine<T>(
    T Donnees,
    OrigineDonnees Origine,
    DateTime GenereLeUtc);
