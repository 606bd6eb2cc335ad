using DalvoNo.Models;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace Stock.Tests;

/// <summary>A receipt line's rebate (Ristourne), picked in the bonus type box and typed in % as
/// BonusDomaine asks (« 5 pour 5 % »).</summary>
public class RistourneLigneEntreeTests
{
    [Fact]
    public void Une_ristourne_de_5_saisie_sur_une_ligne_de_reception_vaut_5_pourcent()
    {
        var ligne = new LigneEntreeSet { Qte = 10m, PrixHt = 100m, TypeBonus = TypeBonus.Ristourne };

        ligne.ValeurBonusSaisie = 5m;

        // LigneEntreesViewModel.ValiderIPKableAction refuses the line when this is not null.
        Assert.Null(BonusDomaine.ErreurLigne(ligne, bonusApplicable: true));
        Assert.Equal(("Valeur (%)", 0.05m), (ligne.LibelleValeurBonus, ligne.ValeurBonus));
    }
}
