/*
 * Checks the repository behind each statistics screen against one dataset built before every test.
 * That dataset is the seeded sale and purchase, both recompute queues drained, the statistics
 * schema deployed, a stock row of 8 boxes, and a supplier balance forced to 500. Period queries
 * use the date-key range Du..Au, which covers the sale's month. Expected figures follow from the
 * seed: revenue 300 = 2 × 150, cost 200, margin 100, and a purchase of 10 boxes worth 1000 net
 * with 159.70 VAT.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Statistiques.Query;
using St = DalvoNo.Modules.Statistiques;

namespace Stats.Tests;

/// <summary>
/// Les écrans de statistiques lus par leurs dépôts sur la vente (2 × 150 DA, coût 100) et
/// l'achat (10 boîtes, net 1000 DA) enregistrés puis agrégés ; le lot garde 8 boîtes en stock.
/// </summary>
public class EcransTests : IAsyncLifetime
{
    private readonly StatsDb _db = new();
    /// <summary>
    /// Year-month-day integer keys for the first and last day of the month.
    /// </summary>
    private const int Du = 20260301, Au = 20260331;

    public async Task InitializeAsync()
    {
        await _db.InitializeAsync();
        await AgregationTests.EnregistrerAchatEtVenteAsync(_db);
        var reporter = new AnalyticsProgressReporter();
        await new FaitVentesAggregator(_db.Factory, new StatistiquesOptions(), reporter).DrainOnceAsync(default);
        await new AchatsAggregator(_db.Factory, new StatistiquesOptions(), reporter).DrainOnceAsync(default);
        await new StatistiquesSchemaDeployer(_db.Factory).EnsureDeployedAsync(default);
        using var ctx = _db.Factory();
        var lot = await ctx.LigneEntrees.Include(l => l.Entree).SingleAsync();
        // Stock of 8 = 10 received − 2 sold, held in the lot's depot.
        ctx.Add(new StockSet { LigneEntreeSetId = lot.Id, DepotSetId = lot.DepotSetId, Qte = 8m, LastModifiedStock = DateTime.Now });
        await ctx.SaveChangesAsync();
        await ctx.Fournisseurs.ExecuteUpdateAsync(f => f.SetProperty(x => x.Solde, 500m)); // as the balance triggers keep it
    }

    public Task DisposeAsync() => _db.DisposeAsync();

    [Fact]
    public async Task TableauDeBordEtControles()
    {
        var repo = new St.Dashboard.StatistiquesRepository(_db.Factory);
        var k = await repo.GetKpisAsync(Du, Au);
        // CoutAchat 200 = 2 × 100 net, and margin 100 = 300 − 200.
        Assert.Equal((300m, 100m, 200m, 1, 1), (k.CA, k.Marge, k.CoutAchat, k.NbVentes, k.NbLignes));
        var ca = Assert.Single((await repo.GetCAAsync(Du, Au, Granularite.Mois)).Points);
        // The monthly label is the French month name followed by the year.
        Assert.Equal(("Mars 2026", 300m), (ca.Label, ca.Valeur));
        Assert.Equal(100m, Assert.Single((await repo.GetMargeAsync(Du, Au, Granularite.Semaine)).Points).Valeur);

        var c = await new St.Controles.ControlesRepository(_db.Factory).GetCompletudeAsync();
        // One day with sales, the first sale shown day/month/year, and no sale without an
        // employee, since the seed sets EmployeSetId.
        Assert.Equal((1, "05/03/2026", 0), (c.NbJoursAvecVentes, c.PremiereVente, c.NbVentesSansEmploye));
    }

    [Fact]
    public async Task ChiffreDAffairesEtBenefice()
    {
        var mois = Assert.Single(await new St.ChiffreAffaire.ChiffreAffaireRepository(_db.Factory).GetParMoisAsync(Du, Au));
        Assert.Equal((3, 300m), (mois.MoisNum, mois.CA));
        // The second argument is a factory that returns null. The first row carries revenue 300,
        // cost of goods sold 200 and profit 100, not the 1000 purchased.
        var total = (await new St.Benefice.BeneficeRepository(_db.Factory, () => null!).GetBeneficeMensuelAsync(2026))[0];
        Assert.Equal((300m, 200m, 100m), (total.CaGlobal, total.Achat, total.Benefice));
        var annee = Assert.Single(await new St.ComparaisonMois.ComparaisonMoisRepository(_db.Factory).GetComparaisonAsync(3, 2026, 2026));
        // All 300 of revenue falls under parapharmacy, the seeded product's category.
        Assert.Equal((300m, 1, 300m), (annee.CA, annee.NbVentes, annee.CaParapharmacie));
    }

    [Fact]
    public async Task AnalysesCroiseesDesAchats()
    {
        var cube = await new St.AnalyseAchats.AnalyseAchatsRepository(_db.Factory).GetAsync(
            new FiltreCubeAchats { DuDateKey = Du, AuDateKey = Au, Mesure = MesureAchat.Net });
        // The purchase cube over the period totals the single entry: 1000 net for 10 boxes.
        Assert.Equal((1000m, 10m), (cube.TotalNet, cube.TotalQte));
        var f = Assert.Single(await new St.RepartitionAchats.RepartitionAchatsRepository(_db.Factory).GetParFournisseurAsync(Du, Au));
        Assert.Equal(("Grossiste", 1000m, 10m), (f.Fournisseur, f.Net, f.Qte));
    }

    [Fact]
    public async Task StockValoriseEtNonPaye()
    {
        var k = await new St.Stock.StockRepository(_db.Factory).GetKpisAsync();
        // Stock value at cost 800 = 8 × 100, at sale price 1200 = 8 × 150, over a single product
        // reference.
        Assert.Equal((800m, 1200m, 1), (k.ValeurCout, k.ValeurVente, k.NbReferences));
        var np = Assert.Single(await new St.StockNonPaye.StockNonPayeRepository(_db.Factory).GetStockNonPayeParFournisseurAsync());
        // Debt and unpaid stock are both 500 here, matching the forced balance, which sits below
        // the 800 of stock at cost.
        Assert.Equal((500m, 500m), (np.Dette, np.StockNonPaye));
        var (abc, produits) = await new St.Assortiment.AssortimentRepository(_db.Factory).GetAbcAsync(Du, Au);
        Assert.Equal((300m, 100m), (abc.CaTotal, Assert.Single(produits).Marge));
    }

    [Fact]
    public async Task SyntheseDeLAssortiment()
    {
        var repo = new St.Assortiment.AssortimentRepository(_db.Factory);
        var (kpis, lignes) = await repo.GetAbcAsync(Du, Au);
        var s = St.Assortiment.AssortimentSynthese.Construire(kpis, lignes,
            await repo.GetMatriceRotationMargeAsync(Du, Au), await repo.GetTopProduitsAsync(Du, Au, 20));
        // With a single product, it takes all of the revenue share.
        Assert.Equal((0d, 0d, 100d), (kpis.PartCaA, kpis.PartCaB, kpis.PartCaC)); // the one product is class C
        Assert.Contains(new KeyValuePair<string, string>("Références vendues", "1"), s.Donnees);
        Assert.Equal(["DarkGoldenrod", "Green", "Gray"], s.Constats.Select(c => c.Couleur)); // dominant product, no loss, concentration
        Assert.Equal("Gray", Assert.Single(s.Recommandations).Couleur);
    }

    [Fact]
    public async Task ComptabiliteEtBalance()
    {
        var (tva, _) = await new St.Comptabilite.ComptabiliteRepository(_db.Factory).GetDeclarationTvaAsync(Du, Au);
        // Deductible VAT is the purchase's 159.70.
        Assert.Equal(159.70m, tva.Deductible);
        var (lignes, totaux) = await new St.GrandLivre.GrandLivreRepository(_db.Factory)
            .GetBalanceAsync(Du, Au, new DateTime(2026, 3, 1), new DateTime(2026, 4, 1));
        // Account 600 is debited with the pre-tax purchase of 840.30, and account 401 is credited
        // with the supplier balance of 500.
        Assert.Equal(840.30m, lignes.Single(l => l.Compte == "600").Debit);
        Assert.Equal(500m, lignes.Single(l => l.Compte == "401").Credit);
        // The totals row must equal the sum of the debit lines.
        Assert.Equal(lignes.Sum(l => l.Debit), totaux.TotalDebit);
    }

    [Fact]
    public async Task PerformanceDesEmployes()
    {
        int employe;
        // The seed creates exactly one employee, so SingleAsync finds the seller.
        using (var ctx = _db.Factory()) employe = (await ctx.Set<EmployeSet>().SingleAsync()).Id;
        var k = await new St.Dashboard.StatistiquesRepository(_db.Factory).GetKpisEmployeAsync(Du, Au, employe);
        Assert.Equal((300m, 1), (k.CA, k.NbVentes));
        var h = Assert.Single(await new St.EmployesProfond.EmployesProfondRepository(_db.Factory).GetProductiviteHoraireAsync(Du, Au));
        // All revenue falls in hour 10, the hour of the 10:30 sale.
        Assert.Equal((10, 300m), (h.Heure, h.CA));
    }
}
