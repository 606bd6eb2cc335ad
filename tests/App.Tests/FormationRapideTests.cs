using DalvoNo.Modules.PremierDemarrage;
using DalvoNo.Setup;

namespace App.Tests;

/// <summary>Quick training: the tab walks the lessons and the workstation's settings keep where it stopped.
/// The settings path is process-wide, so this runs alone.</summary>
[Collection("demarrage")]
public class FormationRapideTests
{
    [Fact]
    public void Les_lecons_se_suivent_et_l_etat_enregistre_se_relit()
    {
        var (dossier, chemin) = (Directory.CreateTempSubdirectory("dalvono-formation-"), SettingsService.CheminFichier);
        try
        {
            SettingsService.CheminFichier = Path.Combine(dossier.FullName, "connection.json");
            // A video address set for the workstation: the tab asks no server for it.
            SettingsService.Save(new() { PremierDemarrageVideoUrl = "https://video.test/formation" });
            PremierDemarrageEtat.Reinitialiser();

            var vm = new PremierDemarrageViewModel();
            Assert.Equal((1, FormationRapide.Lecons[0].Titre, false), (vm.IndexLecon, vm.TitreLecon, vm.PeutRevenir));
            for (var i = 0; i < 10; i++) vm.SuivantCommand.Execute();

            var relus = SettingsService.Load();
            Assert.Equal((10, true, "https://video.test/formation"), (relus.PremierDemarrageLecon, relus.PremierDemarrageFormationFaite, relus.PremierDemarrageVideoUrl));
            Assert.Equal(("Formation terminée — recommencer", FormationRapide.Lecons[9].Titre), (vm.LibelleBoutonSuivant, vm.TitreLecon));

            vm.PrecedentCommand.Execute();
            Assert.Equal(9, SettingsService.Load().PremierDemarrageLecon);
            Assert.Equal(9, new PremierDemarrageViewModel().IndexLecon);
        }
        finally
        {
            SettingsService.CheminFichier = chemin;
            dossier.Delete(recursive: true);
        }
    }
}
