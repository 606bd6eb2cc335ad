namespace DalvoNo.Models;

/// <summary>
/// How a supplier grants its rebate.
/// </summary>
public enum ModeRistourne
{
    SurFacture,
    EnFinDePeriode,
}
