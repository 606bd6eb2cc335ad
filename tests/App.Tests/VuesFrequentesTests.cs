using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Modules.Acceuil;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Statistiques;
using DalvoNo.Modules.Statistiques.Services;

namespace App.Tests;

public class VuesFrequentesTests
{
    [Fact]
    public async Task Un_ecran_ouvert_depuis_la_barre_laterale_compte_dans_les_vues_frequentes()
    {
        var securite = new SecurityService<PermissionCatalogSet, RolePermissionSet, EmployeePermission>(
            () => new AppDbContext(), new EmployeRoleProvider(), new ApplicationSettings());
        // The employee logged in on this post; an id of its own, as the store is the post's file.
        securite.CurrentUserId = Random.Shared.Next(1_000_000, int.MaxValue);
        // The region manager is WPF's; the entry opened here navigates nowhere.
        var principal = new PrincipalViewModel(null!, new AnalyticsStatusViewModel(new AnalyticsProgressReporter()),
            new CentraleStatusViewModel(new StatsProgressReporter()), securite);
        var entree = PrincipalViewModel.CommandCatalog.Single(i => i.Key == "DB");

        // AppCommand.Execute (async void) is compiled against WPF (its confirmation MessageBox), which is
        // not here: what is read is what Ouvrir recorded before running it. It runs off xunit's
        // synchronization context, which would wait for that async void forever.
        await Task.Run(() => Record.Exception(() => principal.OuvrirCommand.Execute(entree)));

        var top = VuesFrequentesStore.Default.Top(securite.CurrentUserId!.Value, 5);
        var (cle, usage) = Assert.Single(top);
        Assert.Equal("DB", cle);
        Assert.Equal(1, usage.Ouvertures);
    }
}
