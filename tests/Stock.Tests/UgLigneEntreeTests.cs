using DalvoNo.Models;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace Stock.Tests;

/// <summary>A receipt line typed « UG 2 » in the bonus type box counts two free boxes, as UG_Qte does.</summary>
public class UgLigneEntreeTests
{
    // Typed field by field as on the receipt screen; each change goes through LigneEntreeUpdater.
    private static LigneEntreeSet Ligne(TypeBonus type)
    {
        var ligne = new LigneEntreeSet { Qte = 12m, PrixHt = 100m, Tva = 0.19m, TypeBonus = type };
        ligne.ValeurBonusSaisie = 2m;
        return ligne;
    }

    [Fact]
    public void Une_UG_de_2_sur_12_boites_vaut_deux_boites_gratuites_comme_UG_Qte()
    {
        var ug = Ligne(TypeBonus.UG);
        var ugQte = Ligne(TypeBonus.UG_Qte);

        // LigneEntreesViewModel.ValiderIPKableAction refuses the line when this is not null.
        Assert.Null(BonusDomaine.ErreurLigne(ug, bonusApplicable: true));
        // 2 free boxes out of 12 at 119 TTC: 2 × 119 / 12 = 19.83 off each box; 200 HT off the line.
        Assert.Equal(("Valeur (boîtes)", 2m, 19.83m, 99.17m, 200m, 1190m),
            (ugQte.LibelleValeurBonus, ugQte.ValeurBonus, ugQte.Remise, ugQte.Net, ugQte.TotalRemise, ugQte.TotalNet));
        Assert.Equal((ugQte.LibelleValeurBonus, ugQte.ValeurBonus, ugQte.Remise, ugQte.Net, ugQte.TotalRemise, ugQte.TotalNet),
            (ug.LibelleValeurBonus, ug.ValeurBonus, ug.Remise, ug.Net, ug.TotalRemise, ug.TotalNet));
    }
}
