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
    Annulee,

    // Appended (numbers of the members above unchanged): names the agent uses.
    Commandee,
    Transmise,
    Validee,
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
    Annule,

    // Appended (numbers of the members above unchanged): names the agent uses.
    Disponible,
    RecupereeClient,

    // Other names of the members above, as the agent spells them; written on the wire under the first name.
    Demandee = EnAttente,
    Abandonnee = Annule,
}
