/*
 * Holds process-wide surcharge amounts and rates that start from built-in defaults and are
 * overwritten by Update with values read from the database.
 */
namespace DalvoNo.Modules.CHIFA.Services;

public static class ChifaRates
{
    public static decimal MontantFAEFixe { get; private set; } = 5.00m;
    public static decimal MajSubParBoite { get; private set; } = 15.00m;
    public static decimal TauxMajInfTr { get; private set; } = 0.10m;
    public static decimal TauxMajLocal { get; private set; } = 0.20m;
    public static bool LoadedFromChifa { get; private set; }

    public static void Update(decimal? fae, decimal? majSub,
                              decimal? tauxInfTr, decimal? tauxLocal)
    {
        // Only strictly positive values replace the current one, yet LoadedFromChifa becomes true
        // even when none do.
        if (fae is > 0m)       MontantFAEFixe = fae.Value;
        if (majSub is > 0m)    MajSubParBoite = majSub.Value;
        if (tauxInfTr is > 0m) TauxMajInfTr   = Normalize(tauxInfTr.Value);
        if (tauxLocal is > 0m) TauxMajLocal   = Normalize(tauxLocal.Value);
        LoadedFromChifa = true;
    }

    /// <summary>
    /// Values above 1 are treated as percentages: 20 becomes 0.20, 0.20 stays, and 1 stays 1.
    /// </summary>
    private static decimal Normalize(decimal taux) => taux > 1m ? taux / 100m : taux;
}
