using DalvoNo.Modules.CHIFA.Surveillance;

namespace ChifaModule.Tests;

/// <summary>Carte surveillée : la comparaison des NSS sur laquelle repose l'alerte.</summary>
public class SurveillanceTests
{
    [Fact]
    public void Un_nss_saisi_avec_separateurs_designe_la_meme_carte_et_un_nss_incomplet_aucune()
    {
        Assert.True(CartesSurveillees.MemeCarte("80 0315-001 234", "800315001234"));
        Assert.False(CartesSurveillees.MemeCarte("800315", "800315"));
        Assert.False(CartesSurveillees.MemeCarte(null, null));
    }
}
