using System.Security.Principal;

namespace DalvoNo.Infrastructure.Database.HorsSite;

/// <summary>Verrou du dossier des sauvegardes : réservé aux processus administrateurs.</summary>
public static class DossierSauvegardeVerrou
{
    public static bool ProcessusAdministrateur()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
