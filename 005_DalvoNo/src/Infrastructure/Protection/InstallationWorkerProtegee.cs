using DalvoNo.Infrastructure.Database.HorsSite;

namespace DalvoNo.Infrastructure.Protection;

/// <summary>Installation protégée du worker de sauvegarde.</summary>
public static class InstallationWorkerProtegee
{
    /// <summary>Crée le dossier et le réserve à SYSTEM, aux administrateurs et au compte courant.</summary>
    public static void AssurerDossierProtege(string dossier) => DossierProtege.Securiser(dossier);
}
