using DalvoNo.Models;
using DalvoNo.Modules.Stock.RemisesFinancieres;

namespace Stock.Tests;

/// <summary>
/// Financial discount sheet: opened from the journal on a saved discount, its "Supprimer" button
/// (SupprimerCommand, enabled on IsDetailEnabled) is told to enable itself.
/// </summary>
public class RemiseFinanciereSuppressionTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    [Fact]
    public async Task La_fiche_ouverte_sur_une_remise_en_active_la_suppression()
    {
        var fournisseur = new FournisseurSet { Id = Guid.NewGuid(), Nom = "GROSSISTE S", Actif = true };
        var remise = new EntreeFournisseurSet { Fournisseur = fournisseur, Numero = "RF-S", DateEntree = DateTime.Today, IsRemiseFinanciere = true, IsRemiseGlobal = true, TotalTtc = 80m, TotalNet = 80m };
        await using (var ctx = db.Contexte())
        {
            ctx.AddRange(fournisseur, remise);
            await ctx.SaveChangesAsync();
        }
        var fiche = new RemiseFinanciereViewModel(new RemiseFinanciereRepository(db.Fabrique), null!);
        var avant = fiche.SupprimerCommand.CanExecute(null);
        var signale = false;
        fiche.SupprimerCommand.CanExecuteChanged += (_, _) => signale = true;

        // As OnNavigatedTo does with the journal's id, once its closed-period check (a WPF message box) passes.
        fiche.Entity = await new RemiseFinanciereRepository(db.Fabrique).GetByIdAsync(remise.Id);

        Assert.Equal((false, remise.Id, true, true), (avant, fiche.Entity?.Id, signale, fiche.SupprimerCommand.CanExecute(null)));
    }
}
