/*
 * Checks that SettingsService saves settings and reads them back from a file path redirected into
 * a temporary folder, and that unparsable JSON yields default settings instead of an error.
 */
using DalvoNo.Setup;

namespace App.Tests;

public class SettingsServiceTests
{
    [Fact]
    public void Les_reglages_enregistres_se_relisent_et_un_fichier_corrompu_donne_les_defauts()
    {
        var dossier = Directory.CreateTempSubdirectory("dalvono-settings-");
        try
        {
            SettingsService.CheminFichier = Path.Combine(dossier.FullName, "connection.json");
            var reglages = SettingsService.Load();
            reglages.ImprimanteTicket = "EPSON TM-T20";
            reglages.IsMultiUserMode = true;
            SettingsService.Save(reglages);

            var relus = SettingsService.Load();
            Assert.Equal("EPSON TM-T20", relus.ImprimanteTicket);
            Assert.True(relus.IsMultiUserMode);

            // The file is overwritten with broken JSON; Load is expected to return defaults, seen
            // here as a null printer, rather than throw.
            File.WriteAllText(SettingsService.CheminFichier, "{ pas du json");
            Assert.Null(SettingsService.Load().ImprimanteTicket);
        }
        finally
        {
            dossier.Delete(recursive: true);
        }
    }
}
