namespace DalvoNo.Portal.Contracts.Echanges;

// Contrats propres des échanges en ligne (partenariat + transmission d'articles).

/// <summary>
/// Cycle d'un partenariat entre officines — la valeur <b>numérique</b> est le wire :
/// 0/1/2/3 posés par le backend. Machine d'états : invitation → EnAttente ; Accepte / Refuse
/// est la réponse ; Revoque peut venir de l'un ou l'autre côté, à tout moment.
/// </summary>
public enum StatutPartenariatEchange
{
    /// <summary>
    /// Numbers 0 to 3 are set by the backend, so renumbering desynchronises clients; Revoque can
    /// follow any other state.
    /// </summary>
    EnAttente = 0,
    Accepte = 1,
    Refuse = 2,
    Revoque = 3
}

/// <summary>Cycle d'un envoi d'articles — mêmes valeurs numériques que le wire.</summary>
public enum StatutTransfertEchange
{
    /// <summary>
    /// The numbering matches the wire; it only happens to line up with the partnership enum, so do
    /// not merge the two.
    /// </summary>
    EnAttente = 0,
    Acceptee = 1,
    Refusee = 2,
    Annulee = 3
}
