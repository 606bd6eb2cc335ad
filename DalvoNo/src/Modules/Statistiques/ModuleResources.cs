namespace DalvoNo.Modules.Statistiques;

/// <summary>Noms des ressources sécurisées des écrans Stock et Trésorerie des statistiques.</summary>
public static class ModuleResources
{
    public const string StatistiquesStock = "StatistiquesStock";
    public const string StatistiquesTresorerie = "StatistiquesTresorerie";
}
