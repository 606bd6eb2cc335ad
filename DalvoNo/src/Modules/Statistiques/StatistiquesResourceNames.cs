namespace DalvoNo.Modules.Statistiques;

/// <summary>Noms des ressources sécurisées des statistiques référencés par nameof.</summary>
public static class StatistiquesResourceNames
{
    public const string StatistiquesMargesEntrees = "StatistiquesMargesEntrees";
}
