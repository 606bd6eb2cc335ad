using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Services;
using DalvoNo.Infrastructure.Database;
using DalvoNo.Models;
using DalvoNo.Modules.Acceuil;
using DalvoNo.Modules.Configurations.Postes;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.PremierDemarrage;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Sorties.Ventes.VenteLibre;
using DalvoNo.Modules.Statistiques.Dashboard;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

namespace Home.Tests;

/// <summary>
/// The home page's "Espèces / TPE en caisse": the till's session is taken up by SessionViewModel
/// (as at start, on this PC's workstation), two counter sales are validated on it (cash, then card, with the
/// payment the counter sale derives), and the home page shows what the database rules have added to the session.
/// </summary>
[Collection(BaseAccueil.Nom)]
public class AccueilCaisseTests(BaseAccueil b)
{
    [Fact]
    public async Task L_accueil_montre_les_especes_et_la_carte_encaissees_depuis_l_ouverture()
    {
        Func<AppDbContext> fabrique = () => new AppDbContext();
        var poste = await new Repository<PosteSet>(fabrique).AddAsync(new PosteSet
        {
            NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "Caisse 1", DescriptionCaisse = "", IsCaisse = true,
        });
        var sessions = new SessionRepository(fabrique);
        // As SessionViewModel's opening fills the new session before ValiderCommand stores it.
        await sessions.AddAsync(new SessionSet { PosteSetId = poste.Id, DateOuverture = DateTime.Now, FondCaisse = 5000m });
        PosteContext.Set([poste], poste.NumeroSerie);
        var securite = new SecurityService<PermissionCatalogSet, RolePermissionSet, EmployeePermission>(
            fabrique, new EmployeRoleProvider(), new ApplicationSettings { IsMultiUserMode = false });
        var caisse = new SessionViewModel(sessions, new Repository<PosteSet>(fabrique), new Repository<EmployeSet>(fabrique), null!, securite, null!);

        foreach (var (total, tpe) in new[] { (1200m, 0m), (800m, 800m) })
        {
            // As VenteLibreViewModel's BeforeValiderNouveau completes the sale that ValiderCommand stores.
            var vente = new SortieVenteLibreSet { Date = DateTime.Now, TotalSortie = total, TotalNet = total };
            vente.SessionSetId = PrincipalViewModel.SessionCaisse!.Id;
            (vente.Versement, vente.MontantTPE) = VenteLibreViewModel.DeriverEncaissement(vente.ClientSetId == null, vente.TotalNet, vente.Versement, tpe);
            await new Repository<SortieVenteLibreSet>(fabrique).AddAsync(vente);
        }

        using var accueil = new AcceuilViewModel(new StatistiquesRepository(fabrique),
            new AnalyticsOnDemandRefresher(fabrique, new AnalyticsProgressReporter()), new AcceuilRepository(fabrique),
            securite, caisse, new PremierDemarrageViewModel());

        Assert.Equal((1200m, 800m), (accueil.EspecesCaisse, accueil.TpeCaisse));
    }
}
