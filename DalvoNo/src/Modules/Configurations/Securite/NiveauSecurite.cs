namespace DalvoNo.Modules.Configurations.Securite;

/// <summary>
/// Gravité d'un contrôle du bilan de sécurité, de la meilleure à la pire : le niveau global
/// est le maximum des contrôles.
/// </summary>
public enum NiveauSecurite
{
    Ok,
    Info,
    Inconnu,
    Attention,
    Critique,
}
