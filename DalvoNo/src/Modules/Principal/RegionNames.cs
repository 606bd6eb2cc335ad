namespace DalvoNo.Modules.Principal;

/// <summary>Noms des régions de l'interface.</summary>
public static class RegionNames
{
    /// <summary>Région de la fenêtre principale, qui reçoit <see cref="PrincipalView"/>.</summary>
    public const string PrincipalRegion = "PrincipalRegion";

    /// <summary>Onglets des écrans, dans <see cref="PrincipalView"/>.</summary>
    public const string TabRegion = "TabRegion";
}

/// <summary>
/// Écran qui n'a de sens qu'avec une session de caisse ouverte : il est fermé quand la
/// session manque (<see cref="PrincipalViewModel.CloseSessionDependentTabs"/>).
/// </summary>
public interface ISessionDependent
{
}
