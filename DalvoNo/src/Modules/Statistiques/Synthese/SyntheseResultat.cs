namespace DalvoNo.Modules.Statistiques.Synthese;

/// <summary>Gravité d'un constat, du plus rassurant au plus urgent.</summary>
public enum NiveauConstat
{
    /// <summary>
    /// The order matters: Construire sorts on this numeric value, with Alerte first and Info last.
    /// </summary>
    Info,
    Positif,
    Attention,
    Alerte,
}

/// <summary>Une observation factuelle appuyée sur des chiffres du module. Immuable.</summary>
public sealed record Constat(NiveauConstat Niveau, string Texte)
{
    /// <summary>Colour of the item's dot, after its level.</summary>
    public string Couleur => Niveau switch { NiveauConstat.Alerte => "Crimson", NiveauConstat.Attention => "DarkGoldenrod", NiveauConstat.Positif => "Green", _ => "Gray" };
}
