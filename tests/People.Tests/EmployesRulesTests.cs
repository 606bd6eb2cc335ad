using DalvoNo.Modules.Employes.Roles;

namespace People.Tests;

/// <summary>Permissions individuelles : seul l'écart au rôle est retenu.</summary>
public class EmployesRulesTests
{
    [Fact]
    public void An_exception_is_kept_only_where_the_box_departs_from_the_role()
    {
        Assert.Null(DroitsEffectifs.ExceptionPour(roleAccorde: true, coche: true));
        Assert.False(DroitsEffectifs.ExceptionPour(roleAccorde: true, coche: false));
        Assert.True(DroitsEffectifs.ExceptionPour(roleAccorde: false, coche: true));

        Assert.Equal(EtatDroit.ExceptionRetiree, DroitsEffectifs.Etat(true, false));
        Assert.False(DroitsEffectifs.Effectif(true, false));

        // Un retrait sur un droit que le nouveau rôle n'accorde plus ne retire rien : il tombe.
        var exceptions = new Dictionary<int, bool> { [1] = false, [2] = false, [3] = true };
        Assert.Equal([2], DroitsEffectifs.RetraitsSansObjet(exceptions, new HashSet<int> { 1 }));
    }
}
