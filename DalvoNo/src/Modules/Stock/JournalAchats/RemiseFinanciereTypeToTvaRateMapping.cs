namespace DalvoNo.Modules.Stock.JournalAchats;

/// <summary>Affichage des remises financières dans le journal des achats.</summary>
public static class RemiseFinanciereTypeToTvaRateMapping
{
    public static bool VoirColonnesRemises { get; set; } = true;
}
