using DalvoNo.Core.DataAccess;
using DalvoNo.Infrastructure.Database;
using DalvoNo.Models;
using DalvoNo.Modules.Stock;
using DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

namespace Home.Tests;

/// <summary>
/// The session journal: a session opened by an employee (as the till's opening stores it), with a card
/// payment, then closed, is read back by the journal's own projection (its page goes to the grid on the WPF
/// dispatcher, so the page is read here by the same repository call) with the opener, the duration and the TPE
/// share that the migrated database's triggers keep on the session.
/// </summary>
[Collection(BaseAccueil.Nom)]
public class SessionJournalTests(BaseAccueil b)
{
    [Fact]
    public async Task Le_journal_montre_l_employe_d_ouverture_la_duree_et_la_part_tpe()
    {
        Func<AppDbContext> fabrique = () => new AppDbContext();
        var employe = new EmployeSet { Nom = "HADDAD", Prenom = "Amine", Actif = true };
        var poste = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "Caisse 1", DescriptionCaisse = "", IsCaisse = true };
        await using (var ctx = fabrique())
        {
            ctx.AddRange(employe, poste);
            await ctx.SaveChangesAsync();
        }
        var sessions = new SessionRepository(fabrique);
        // As SessionViewModel's opening fills the new session before ValiderCommand stores it.
        var session = await sessions.AddAsync(new SessionSet
        {
            PosteSetId = poste.Id, DateOuverture = DateTime.Now.AddHours(-2).AddMinutes(-5), FondCaisse = 5000m,
            EmployeSetIdOuverture = employe.Id, EmployeSetId = employe.Id,
        });
        await new Repository<OperationCaisseSet>(fabrique).AddAsync(new OperationCaisseSet
        {
            SessionSetId = session.Id, Date = DateTime.Now, Montant = 3000m, MontantTPE = 1200m,
            TypeOperationCaisse = TypeOperationCaisse.Entree, MotifOperationCaisse = MotifOperationCaisse.AlimentationCaisse,
        });
        await sessions.ClotureSession(session, 6800m, employe.Id, null);

        var journal = new SessionJournalViewModel(sessions, new EntreeJournalConfig<SessionSet>(), null!, null!);
        var page = await sessions.GetOffsetPaginatedIPKablesAsync(journal.CurrentProjector, s => s.PosteSetId == poste.Id,
            journal.RefreshOrder, journal.PageSize, 0);

        var ligne = Assert.IsType<SessionJournalEntity>(Assert.Single(page));
        Assert.Equal(("HADDAD Amine", "2h 05m", 1200m), (ligne.Employe, ligne.Duration, ligne.TotalTpe));
    }
}
