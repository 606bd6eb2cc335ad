/*
 * Checks that for a non-administrator account AutoProtectionWorker.ExecuterAsync returns no
 * protected path and exactly one journal line. Its settings delegate throws, so any attempt to
 * read the settings would fail the test.
 */
using DalvoNo.Infrastructure.Protection;

namespace App.Tests;

public sealed class AutoProtectionWorkerTests
{
    [Fact]
    public async Task Hors_administrateur_le_provisionnement_ne_touche_a_rien()
    {
        var dossier = Directory.CreateTempSubdirectory("livraison").FullName;
        // An empty DalvoNo.BackupService.exe sits beside the DalvoNo.exe path passed below, and
        // the test still expects nothing to be done.
        File.WriteAllText(Path.Combine(dossier, "DalvoNo.BackupService.exe"), "");
        var avant = AutoProtectionWorker.EstAdministrateur;
        // EstAdministrateur is a static delegate that the whole process shares, so the previous
        // one is kept and put back in finally.
        AutoProtectionWorker.EstAdministrateur = () => false;
        try
        {
            var issue = await AutoProtectionWorker.ExecuterAsync(Path.Combine(dossier, "DalvoNo.exe"),
                new ReglagesProteges.ConfigWorker { Source = dossier }, () => throw new InvalidOperationException("réglages lus"));
            Assert.Null(issue.PgBinProtege);
            Assert.Equal("auto-protection : compte non administrateur — rien à faire.", Assert.Single(issue.Journal));
        }
        finally
        {
            AutoProtectionWorker.EstAdministrateur = avant;
            Directory.Delete(dossier, true);
        }
    }
}
