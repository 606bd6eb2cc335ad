/*
 * Checks that PrincipalViewModel.CommandCatalog contains at least these screen keys; Assert.Subset
 * allows extra keys, so adding screens keeps the test passing.
 */
using DalvoNo.Modules.Principal;

namespace App.Tests;

public class CatalogueTests
{
    [Fact]
    public void La_barre_laterale_liste_les_ecrans_declares_par_leur_AppCommand()
    {
        var cles = PrincipalViewModel.CommandCatalog.Select(i => i.Key).ToList();
        Assert.Subset(cles.ToHashSet(), new HashSet<string> { "Clients", "Employe", "RolePermission", "Conges", "EmploiDuTemps",
            "FichesPaie", "IngredientPreparation", "Fournisseurs", "Prestataires", "Soldes", "RetourProduitsJournal" });
    }
}
