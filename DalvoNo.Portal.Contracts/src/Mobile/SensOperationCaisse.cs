namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Sens d'une opération de caisse.</summary>
public enum SensOperationCaisse
{
    /// <summary>
    /// Alimentation is the default value, so an unset direction is read as a deposit.
    /// </summary>
    Alimentation,
    Retrait,

    // Other names of the members above, as the agent spells them; written on the wire under the first name.
    Paiement = Alimentation,
}
