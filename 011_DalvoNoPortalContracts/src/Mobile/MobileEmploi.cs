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
    SansSolde
}

public enum SexeMobile
{
    /// <summary>
    /// These values are compared as exact lowercase strings.
    /// </summary>
    Homme,
    Femme
}
