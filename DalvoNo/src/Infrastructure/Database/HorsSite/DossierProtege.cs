/*
 * Restricts a folder to SYSTEM, the Administrators group and the current user, creating it if
 * needed. CleSauvegardeStore calls it before writing the key file.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DalvoNo.Infrastructure.Database.HorsSite;

/// <summary>
/// Dossier des sauvegardes et de la clé réservé à SYSTEM, aux administrateurs et au compte courant.
/// </summary>
internal static class DossierProtege
{
    public static void Securiser(string chemin)
    {
        var dossier = new DirectoryInfo(chemin);
        if (!dossier.Exists) dossier.Create();

        using var id = WindowsIdentity.GetCurrent();
        var acl = new DirectorySecurity();
        // A protected ACL drops inherited entries, so only the rules added below apply, and
        // ContainerInherit with ObjectInherit passes them to files and subfolders. A null
        // current-user SID is skipped.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[]
        {
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            id.User,
        }.Where(s => s is not null))
        {
            acl.AddAccessRule(new FileSystemAccessRule(
                sid!, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        }
        dossier.SetAccessControl(acl);
    }
}
