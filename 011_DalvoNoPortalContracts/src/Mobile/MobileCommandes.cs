namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Values are implicit and follow declaration order, so reordering changes any numeric
/// serialisation.
/// </summary>
public enum StatutCommandeMobile
{
    Brouillon,
    Envoyee,
    Recue,
    Annulee
}

/// <summary>
/// Values are implicit, like those of the enum above, so inserting a state shifts all later
/// numbers.
/// </summary>
public enum StatutCommandeClientMobile
{
    EnAttente,
    Commande,
    Livre,
    Annule
}
