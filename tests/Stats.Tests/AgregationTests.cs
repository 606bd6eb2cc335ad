/*
 * Runs the statistics pre-aggregation against a fresh StatsDb for each test. InitializeAsync
 * records one purchase and one sale and queues both documents for recompute. Tests then run the
 * sales and purchases aggregators, either DrainOnceAsync to consume the queues or FullPassAsync to
 * rebuild, and read the fact and daily tables. Every aggregator built here reports to the same
 * _reporter, whose events collect in _rapports so failures can be asserted.
 * EnregistrerAchatEtVenteAsync is internal static because the other statistics test classes reuse
 * it as their seed.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Models.Statistiques;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Statistiques.Shared;

namespace Stats.Tests;

/// <summary>
/// Pipeline de pré-agrégation : une vente et un achat enregistrés, puis vidage des files,
/// passage complet et lot en échec.
/// </summary>
public class AgregationTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates one class instance per test, so each test gets its own database, released in
    /// DisposeAsync.
    /// </summary>
    private readonly StatsDb _db = new();
    private readonly AnalyticsProgressReporter _reporter = new();
    private readonly List<AnalyticsProgressEventArgs> _rapports = new();
    private int _sortieId, _entreeId;

    public async Task InitializeAsync()
    {
        await _db.InitializeAsync();
        // The handler is attached before any aggregator runs, so no progress event is missed.
        _reporter.ProgressChanged += (_, e) => _rapports.Add(e);
        (_sortieId, _entreeId) = await EnregistrerAchatEtVenteAsync(_db);
    }

    public Task DisposeAsync() => _db.DisposeAsync();

    /// <summary>
    /// Each call builds a new aggregator with default options over the same factory and reporter.
    /// </summary>
    private FaitVentesAggregator Ventes() => new(_db.Factory, new StatistiquesOptions(), _reporter);
    private AchatsAggregator Achats() => new(_db.Factory, new StatistiquesOptions(), _reporter);

    /// <summary>
    /// Une entrée fournisseur de 10 boîtes à 100 DA (net), puis une vente libre de 2 boîtes à
    /// 150 DA ; chaque document est mis en file de recalcul comme le font les enregistrements.
    /// </summary>
    internal static async Task<(int sortie, int entree)> EnregistrerAchatEtVenteAsync(StatsDb db)
    {
        using var ctx = db.Factory();
        var employe = new EmployeSet { Nom = "Caissier", Prenom = "Test", Rang = "" };
        var fournisseur = new FournisseurSet
        {
            Id = Guid.NewGuid(), Nom = "Grossiste", Adresse = "", Email = "", Telephone = "", Fax = "", RegistreDeCommerce = "",
            ArticleImposition = "", NumeroIdentificationFiscal = "", NumeroCompteBancaire = "", OrdreQte = '1', OrdreShpOrTva = '2',
            OrdreLot = '3', OrdrePpa = '4', OrdreExp = '5', OrdrePrixHt = '6', OrdreUg = '7', FormatDate = ""
        };
        var produit = new ParapharmacieSet { Id = Guid.NewGuid(), NomCommercial = "Crème", Description = "", CodeBarre = "123" };
        var depot = new DepotSet { Designation = "Officine", Actif = true };
        var entree = new EntreeFournisseurSet
        {
            Fournisseur = fournisseur, DateEntree = new DateTime(2026, 3, 2), TypeEntree = TypeEntree.Facture,
            EmployeSet = employe
        };
        // One box costs 84.03 before tax plus 19% VAT, about 100 net. For 10 boxes, 840.30 +
        // 159.70 = 1000.
        var lot = new LigneEntreeSet
        {
            Entree = entree, Produit = produit, DepotSet = depot, CodeBarre = "123", Lot = "L1", Observation = "", Reclamation = "", Qte = 10, PrixHt = 84.03m, Tva = 0.19m,
            Net = 100m, PrixVente = 150m, TotalHt = 840.30m, TotalTva = 159.70m, TotalTtc = 1000m, TotalNet = 1000m
        };
        // The entry and lot are saved before the sale, so lot.Id exists when the sale line refers
        // to it.
        ctx.AddRange(entree, lot);
        await ctx.SaveChangesAsync();

        var session = new SessionSet { PosteSet = new PosteSet { NomPC = "POSTE1", NumeroSerie = "1", NomCaisse = "Caisse 1" }, EmployeSetIdOuverture = employe.Id, DateOuverture = new DateTime(2026, 3, 5, 8, 0, 0) };
        var vente = new SortieVenteLibreSet { Date = new DateTime(2026, 3, 5, 10, 30, 0), SessionSet = session, EmployeSetId = employe.Id, TotalSortie = 300m, TotalNet = 300m };
        // The line margin 100 = 2 × (150 − 100).
        vente.LigneSortieSets.Add(new LigneSortieSet { LigneEntreesId = lot.Id, Lot = "L1", Qte = 2, PrixVente = 150m, TotalVente = 300m, PrixAchat = 100m, Marge = 100m });
        ctx.Add(vente);
        await ctx.SaveChangesAsync();

        // The drains consume these queue rows; without them DrainOnceAsync has nothing to
        // aggregate.
        await MarqueursAnalytiques.EnfilerSortiesAsync(ctx, new[] { vente.Id });
        await MarqueursAnalytiques.EnfilerEntreesAsync(ctx, new[] { entree.Id });
        return (vente.Id, entree.Id);
    }

    [Fact]
    public async Task UnVidageRemplitLesFaitsAvecLesMontantsDeLaVenteEtDeLAchat()
    {
        await Ventes().DrainOnceAsync(default);
        await Achats().DrainOnceAsync(default);

        using var ctx = _db.Factory();
        var fait = Assert.Single(await ctx.FaitVentes.ToListAsync());
        // DateKey is the sale day as a year-month-day integer, and HeureLocale 10 is the hour of
        // the 10:30 sale. The channel, category and document origin are the labels for a free
        // sale, a parapharmacy product and an invoice entry.
        Assert.Equal((_sortieId, 20260305, 10, "Libre", "Parapharmacie", "Facture"),
            (fait.SortieId, fait.DateKey, fait.HeureLocale, fait.Canal, fait.CategorieProduit, fait.OrigineDocument));
        // CoutAchat 200 = 2 boxes × 100 net, and Marge 100 = 300 − 200.
        Assert.Equal((2m, 300m, 200m, 100m), (fait.Quantite, fait.MontantNet, fait.CoutAchat, fait.Marge));
        var jour = Assert.Single(await ctx.AggVentesJours.ToListAsync());
        // The daily row rolls up the single sale and its single line.
        Assert.Equal((1, 1, 300m, 100m), (jour.NbVentes, jour.NbLignes, jour.CA, jour.Marge));

        var achat = Assert.Single(await ctx.FaitAchats.ToListAsync());
        // EstAvoir is false because the entry is a Facture. Qte, TotalNet and TotalTva come
        // straight from the lot.
        Assert.Equal((_entreeId, 20260302, false, 10m, 1000m, 159.70m), (achat.EntreeId, achat.DateKey, achat.EstAvoir, achat.Qte, achat.TotalNet, achat.TotalTva));
        Assert.Equal(1000m, Assert.Single(await ctx.AggAchatsJours.ToListAsync()).TotalNet);

        // A successful drain empties both recompute queues.
        Assert.False(await ctx.AnalyticsRecomputeQueue.AnyAsync());
        Assert.False(await ctx.AchatsRecomputeQueue.AnyAsync());
        Assert.DoesNotContain(_rapports, r => r.HasError);
    }

    [Fact]
    public async Task LePassageCompletReconstruitLesMemesFaits()
    {
        await Ventes().DrainOnceAsync(default);
        await Achats().DrainOnceAsync(default);
        // Snapshot of facts and daily rows as one string, taken after the normal drain.
        var avant = await LireAsync();

        using (var ctx = _db.Factory())
        {
            // Only the fact tables are emptied; the full pass must rebuild rows equal to the
            // snapshot, daily aggregate included.
            await ctx.FaitVentes.ExecuteDeleteAsync();
            await ctx.FaitAchats.ExecuteDeleteAsync();
        }
        await Ventes().FullPassAsync(default);
        await Achats().FullPassAsync(default);

        Assert.Equal(avant, await LireAsync());
    }

    [Fact]
    public async Task UnLotEnEchecEstSignaleEtResteEnFile()
    {
        // A PostgreSQL trigger that raises on every insert into FaitVentes makes the sales drain
        // fail.
        using (var ctx = _db.Factory())
            await ctx.Database.ExecuteSqlRawAsync("""
                CREATE FUNCTION refuser() RETURNS trigger AS $$ BEGIN RAISE EXCEPTION 'refus de test'; END $$ LANGUAGE plpgsql;
                CREATE TRIGGER refus BEFORE INSERT ON "FaitVentes" FOR EACH ROW EXECUTE FUNCTION refuser();
                """);
        var ventes = Ventes();

        await ventes.DrainOnceAsync(default);

        // Exactly one DrainVentes report is expected. It carries the error flag and the database
        // exception's text.
        var rapport = Assert.Single(_rapports, r => r.Phase == AnalyticsPhase.DrainVentes);
        Assert.True(rapport.HasError);
        Assert.Contains("refus de test", rapport.ErrorMessage);
        using (var ctx = _db.Factory())
        {
            // The failed sale stays queued. The trigger is then dropped so that a retry can
            // succeed.
            Assert.True(await ctx.AnalyticsRecomputeQueue.AnyAsync(q => q.SortieId == _sortieId));
            await ctx.Database.ExecuteSqlRawAsync("DROP TRIGGER refus ON \"FaitVentes\"");
        }

        // The same aggregator instance drains again and now empties the queue.
        await ventes.DrainOnceAsync(default);

        using var verif = _db.Factory();
        Assert.False(await verif.AnalyticsRecomputeQueue.AnyAsync());
        // One fact row, so the failed attempt left nothing half-written to duplicate.
        Assert.Single(await verif.FaitVentes.ToListAsync());
    }

    [Fact]
    public async Task UneInstanceChifaEnAttenteResteHorsDesFaitsEtEstCompteeAPart()
    {
        int instanceId;
        using (var ctx = _db.Factory())
        {
            // Reuses the lot and session created by the seed.
            var lot = await ctx.LigneEntrees.FirstAsync();
            var session = await ctx.Set<SessionSet>().FirstAsync();
            var instance = new SortieVenteChifaSet { Date = new DateTime(2026, 3, 6, 9, 0, 0), SessionSetId = session.Id, IsInstance = true };
            instance.LigneSortieSets.Add(new LigneSortieChifaSet { LigneEntreesId = lot.Id, Lot = "L1", Qte = 1, PrixVente = 150m, TotalVente = 150m, PrixAchat = 100m });
            ctx.Add(instance);
            await ctx.SaveChangesAsync();
            instanceId = instance.Id;
            // The instance is queued exactly like the ordinary sale.
            await MarqueursAnalytiques.EnfilerSortiesAsync(ctx, new[] { instanceId });
        }

        await Ventes().DrainOnceAsync(default);

        using var verif = _db.Factory();
        // The pending instance gets no fact rows, while the seeded sale does.
        Assert.False(await verif.FaitVentes.AnyAsync(f => f.SortieId == instanceId));
        Assert.True(await verif.FaitVentes.AnyAsync(f => f.SortieId == _sortieId));
        // Pending instances are counted separately over the month's date-key range: 1 instance
        // worth 150 = 1 × 150.
        var enAttente = await InstancesEnAttenteCa.LireAsync(_db.Factory, 20260301, 20260331);
        Assert.Equal((1, 150m), (enAttente.Nb, enAttente.Montant));
    }

    /// <summary>
    /// Flattens facts ordered by line id, plus the daily rows, into one string so that two database
    /// states compare with a single Assert.Equal. AggVentesJours is read unordered; the seed gives
    /// it a single row.
    /// </summary>
    private async Task<string> LireAsync()
    {
        using var ctx = _db.Factory();
        var v = await ctx.FaitVentes.OrderBy(f => f.LigneSortieId)
            .Select(f => $"{f.SortieId}|{f.LigneSortieId}|{f.DateKey}|{f.Quantite}|{f.MontantNet}|{f.CoutAchat}|{f.Marge}|{f.Canal}").ToListAsync();
        var a = await ctx.FaitAchats.OrderBy(f => f.LigneEntreeId)
            .Select(f => $"{f.EntreeId}|{f.LigneEntreeId}|{f.Qte}|{f.TotalNet}|{f.EstAvoir}").ToListAsync();
        var j = await ctx.AggVentesJours.Select(x => $"{x.DateKey}|{x.CA}|{x.Marge}").ToListAsync();
        return string.Join(";", v.Concat(a).Concat(j));
    }
}
