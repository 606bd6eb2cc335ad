using DalvoNo.Models;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace Stock.Tests;

/// <summary>A receipt line's percentage discount, typed in the bonus box as the receipt screen offers it.</summary>
public class RemiseLigneEntreeTests
{
    [Fact]
    public void Une_remise_de_10_saisie_sur_une_ligne_de_reception_vaut_10_pourcent()
    {
        var ligne = new LigneEntreeSet { Qte = 10m, PrixHt = 100m, TypeBonus = TypeBonus.Remise_Pourcent };

        ligne.ValeurBonusSaisie = 10m;

        // LigneEntreesViewModel.ValiderIPKableAction refuses the line when this is not null.
        Assert.Null(BonusDomaine.ErreurLigne(ligne, bonusApplicable: true));
        Assert.Equal(("Valeur (%)", 0.10m, 90m, 900m), (ligne.LibelleValeurBonus, ligne.ValeurBonus, ligne.Net, ligne.TotalNet));
    }
}
