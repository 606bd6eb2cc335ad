/*
 * Seeds the shared purchase and sale, then adds a second purchase in the following month: 4 boxes
 * costing 100 net and priced 80. The margin-details view model is then opened twice over the
 * two-month period, first without an Id so it covers every entry in the period, then with the
 * second entry's Id so it covers that entry alone. OuvrirAsync reproduces navigation by passing
 * Du, Au and an optional Id through NavigationParameters to OnNavigatedTo before calling
 * LoadAsync.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Statistiques.MargesEntrees;
using DalvoNo.Modules.Statistiques.MargesEntrees.Details;
using Microsoft.EntityFrameworkCore;
using Prism.Regions;

namespace Stats.Tests;

/// <summary>Margin details, lot by lot: the March purchase (10 boxes, net 100, sold 150) and an April one sold at a loss.</summary>
public class DetailsMargesTests : IAsyncLifetime
{
    private readonly StatsDb _db = new();
    public Task InitializeAsync() => _db.InitializeAsync();
    public Task DisposeAsync() => _db.DisposeAsync();

    [Fact]
    public async Task Les_marges_d_une_entree_et_d_une_periode_se_detaillent_lot_par_lot()
    {
        await AgregationTests.EnregistrerAchatEtVenteAsync(_db);
        int avril;
        using (var ctx = _db.Factory())
        {
            var lot = await ctx.LigneEntrees.Include(l => l.Entree).SingleAsync();
            // The new entry reuses the first entry's supplier, product and depot.
            var entree = new EntreeFournisseurSet { FournisseurId = ((EntreeFournisseurSet)lot.Entree).FournisseurId, DateEntree = new DateTime(2026, 4, 10), TypeEntree = TypeEntree.Facture };
            ctx.Add(new LigneEntreeSet { Entree = entree, ProduitId = lot.ProduitId, DepotSetId = lot.DepotSetId, CodeBarre = "124", Lot = "L2", Observation = "", Reclamation = "", Qte = 4, PrixHt = 84.03m, Net = 100m, PrixVente = 80m });
            await ctx.SaveChangesAsync();
            avril = entree.Id;
        }
        async Task<DetailsMargesViewModel> OuvrirAsync(NavigationParameters p)
        {
            var vm = new DetailsMargesViewModel(new MargesEntreesRepository(_db.Factory));
            p.Add("Du", new DateTime(2026, 3, 1));
            p.Add("Au", new DateTime(2026, 4, 30));
            // The NavigationContext is built with a null navigation service; only the parameters
            // are read.
            vm.OnNavigatedTo(new NavigationContext(null, "DetailsMargesView", p));
            await vm.LoadAsync();
            return vm;
        }

        var periode = await OuvrirAsync(new NavigationParameters());
        // Total margin 420 = 10 × (150 − 100) on the first lot plus 4 × (80 − 100) = −80 on the
        // second. Only the loss-making lot is an anomaly, and no error is reported.
        Assert.Equal((2, 420m, 1, null), (periode.Lignes.Count, periode.MargeTotale, periode.NbAnomalies, periode.Erreur));

        var detail = await OuvrirAsync(new NavigationParameters { { "Id", avril } });
        var ligne = Assert.Single(detail.Lignes);
        // The lot margin −80 = 4 × (80 − 100); a negative margin marks the line as an anomaly.
        Assert.Equal(("L2", -80m, true), (ligne.Lot, ligne.MargeReelleLot, ligne.EstAnomalie));
        Assert.Equal((-80m, 1), (detail.MargeTotale, detail.NbAnomalies));
    }
}
