using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.JournalAchats;
using DalvoNo.Modules.Stock.RemisesFinancieres;

namespace Stock.Tests;

/// <summary>
/// Financial discounts: the amount typed in the entry sheet (its box is bound to
/// TotalTtc) is saved as the TotalNet that the discounts journal and the purchases journal read,
/// and the journal's own list ("Actualiser") shows discounts only.
/// </summary>
public class RemisesFinancieresTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    // Saving runs ValiderNouveau on the entity; the grid update after it goes through the WPF dispatcher.
    private sealed class Saisie(RemiseFinanciereRepository r) : RemiseFinanciereViewModel(r, null!)
    {
        public Task<EntreeFournisseurSet> EnregistrerAsync() => ValiderNouveau(Entity, null!);
    }

    private sealed class Journal(RemiseFinanciereRepository r, PgDatabase db) : RemiseFinanciereJournalViewModel(r, new SearchViewModel<EntreeFournisseurSet>(db.Fabrique))
    {
        protected override Task LoadPagePKables<TResult>(Expression<Func<EntreeFournisseurSet, TResult>> s, int i, Expression<Func<EntreeFournisseurSet, bool>> p, List<object> a = null, string o = "", params string[] n) => Task.CompletedTask;
    }

    [Fact]
    public async Task Le_montant_saisi_est_relu_en_total_net_et_le_journal_ne_liste_que_les_remises()
    {
        var jour = new DateTime(2021, 3, 8);
        var fournisseur = new FournisseurSet { Id = Guid.NewGuid(), Nom = "GROSSISTE R", Actif = true };
        await using (var ctx = db.Contexte())
        {
            ctx.AddRange(fournisseur, new EntreeFournisseurSet { Fournisseur = fournisseur, Numero = "F-R1", DateEntree = jour, TotalNet = 1000m });
            await ctx.SaveChangesAsync();
        }
        var repo = new RemiseFinanciereRepository(db.Fabrique);
        var saisie = new Saisie(repo);

        saisie.Entity = new EntreeFournisseurSet(); // as "Nouveau" does
        saisie.Entity.FournisseurId = fournisseur.Id;
        saisie.Entity.Numero = "RF-1";
        saisie.Entity.DateEntree = jour;
        saisie.Entity.Observation = "";
        saisie.Entity.TotalTtc = 150m; // the amount box
        var remise = await saisie.EnregistrerAsync();

        var journal = new Journal(repo, db);
        journal.RefreshCommand.Execute();
        var page = await repo.GetOffsetPaginatedIPKablesAsync(journal.CurrentProjector, journal.Predicate, journal.RefreshOrder, journal.PageSize, 0, null, false, journal.Includs);
        var ligne = Assert.IsType<EntreeFournisseurSet>(Assert.Single(page));
        Assert.Equal((remise.Id, true, 150m, "GROSSISTE R"), (ligne.Id, ligne.IsRemiseFinanciere, ligne.TotalNet, ligne.NomFournisseur));
        await using var lecture = db.Contexte();
        var (_, _, remises) = await new JournalAchatsRepository(null!, null!).CalculerTotauxAsync(e => e.DateEntree == jour, lecture);
        Assert.Equal((1, 150m), (remises!.Count, remises.Net));
    }
}
