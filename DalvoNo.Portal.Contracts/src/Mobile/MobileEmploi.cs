namespace DalvoNo.Portal.Contracts.Mobile;

public enum TypeCongeMobile
{
    /// <summary>
    /// Values are implicit, so inserting a leave type shifts the number of every later member.
    /// </summary>
    Annuel,
    Maladie,
    Maternite,
    AbsenceNonRemuneree,
    Recuperation,
    SansSolde,

    // Other names of the members above, as the agent spells them; written on the wire under the first name.
    CongeAnnuel = Annuel,
    CongeMaladie = Maladie,
    CongeMaternite = Maternite,
    AbsenceNonJustifiee = AbsenceNonRemuneree,
}

public enum SexeMobile
{
    /// <summary>
    /// These values are compared as exact lowercase strings.
    /// </summary>
    Homme,
    Femme
}
