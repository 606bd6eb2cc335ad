namespace DalvoNo.Models;

/// <summary>
/// How a line's bonus value is read: 0 a discount rate, 1 and 2 free units (the migrations' SQL
/// counts 1 and 2 as free units), or a rebate.
/// </summary>
public enum TypeBonus
{
    Remise_Pourcent = 0,
    UG_Pourcent = 1,
    UG_Qte = 2,
    Ristourne,
    // Other name of UG_Qte (free boxes), as the agent's CentraleMappage reads it; stored under UG_Qte.
    UG = UG_Qte,
}
