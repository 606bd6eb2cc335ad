/*
 * Covers the supplier-side repositories and view models against a shared migrated PostgreSQL
 * database. The tests merge duplicate suppliers and partner pharmacies, search supplier payments
 * through the generic search view model, and run one drain of the statistics queue. They also load
 * and save through the supplier list. Data comes from Donnees or direct inserts in fresh contexts,
 * and results are read back in a new context so that no value comes from a tracked entity. Each
 * test makes its own records under new ids, since the whole class shares the database.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.Financials;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services;
using DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs;
using DalvoNo.Modules.Fournisseurs.Prestataires.Pharmacies;

namespace Fournisseurs.Tests;

public class FournisseursTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    /// <summary>Fusion des fournisseurs en double.</summary>
    [Fact]
    public async Task Fusion_rattache_achats_et_paiements_au_principal_et_recalcule_son_solde()
    {
        var principal = await Donnees.FournisseurAsync(db, "SOPHAL", 100m);
        var copie = await Donnees.FournisseurAsync(db, "SOPHAL SPA", 50m);
        var (entree, _) = await Donnees.AchatAsync(db, copie.Id, 1000m);
        await using (var ctx = db.Contexte())
        {
            ctx.Add(new PaiementFournisseurSet { FournisseurId = copie.Id, DatePaiement = DateTime.Today, DateEncaissement = DateTime.Today, Montant = 300m });
            await ctx.SaveChangesAsync();
        }

        // The principal's own id in the list of copies is skipped: only one copy is reported
        // deleted.
        var r = await new FournisseursRepository(db.Fabrique).MergeFournisseursAsync(principal.Id, [copie.Id, principal.Id]);

        // SoldeInitialAbsorbed is the copy's initial balance, 50.
        Assert.Equal((1, 1, 1, 50m), (r.CopiesDeleted, r.EntreesRepointed, r.PaiementsRepointed, r.SoldeInitialAbsorbed));
        await using var verif = db.Contexte();
        Assert.False(await verif.Set<FournisseurSet>().AnyAsync(f => f.Id == copie.Id));
        Assert.Equal(principal.Id, (await verif.Set<EntreeFournisseurSet>().SingleAsync(e => e.Id == entree.Id)).FournisseurId);
        var p = await verif.Set<FournisseurSet>().SingleAsync(f => f.Id == principal.Id);
        // Initial balances add up, 100 + 50 = 150, and the balance is 150 + 1000 of purchases −
        // 300 paid = 850.
        Assert.Equal((150m, 1000m, 300m, 850m), (p.SoldeInitial, p.TotalAchats, p.TotalPayements, p.Solde));
    }

    [Fact]
    public async Task Fusion_sans_copie_ou_avec_un_compte_inconnu_est_refusee_sans_rien_changer()
    {
        var principal = await Donnees.FournisseurAsync(db, "BIOPHARM");
        var copie = await Donnees.FournisseurAsync(db, "BIOPHARM 2");
        var repo = new FournisseursRepository(db.Fabrique);

        // A list holding only the principal leaves nothing to merge.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.MergeFournisseursAsync(principal.Id, [principal.Id]));
        // One unknown id rejects the whole merge; the check below shows that the real copy was not
        // deleted either.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.MergeFournisseursAsync(principal.Id, [copie.Id, Guid.NewGuid()]));
        await using var verif = db.Contexte();
        Assert.True(await verif.Set<FournisseurSet>().AnyAsync(f => f.Id == copie.Id));
    }

    /// <summary>Paiements fournisseurs cherchés par le critère fixe « fournisseur » de l'écran.</summary>
    [Fact]
    public async Task Les_paiements_cherches_par_fournisseur_viennent_du_plus_recent_avec_leur_fournisseur()
    {
        var f = await Donnees.FournisseurAsync(db, "SAIDAL");
        var autre = await Donnees.FournisseurAsync(db, "BIOPURE");
        await using (var ctx = db.Contexte())
        {
            // The other supplier's payment of 999 must not appear in the results.
            ctx.AddRange(
                new PaiementFournisseurSet { FournisseurId = f.Id, DatePaiement = DateTime.Today.AddDays(-3), Montant = 100m },
                new PaiementFournisseurSet { FournisseurId = f.Id, DatePaiement = DateTime.Today, Montant = 250m },
                new PaiementFournisseurSet { FournisseurId = autre.Id, DatePaiement = DateTime.Today, Montant = 999m });
            await ctx.SaveChangesAsync();
        }
        var recherche = new SearchViewModel<PaiementFournisseurSet>(db.Fabrique, new PaiementFournisseurSetFixedCriterionDefinitionFactory());
        // The predicate is produced asynchronously after the search command runs; the event
        // completes this source, and the wait gives up after 10 seconds.
        var genere = new TaskCompletionSource();
        recherche.LinqPredicateGenerated += (_, _) => genere.TrySetResult();
        // The fixed criterion is found by its property path, the supplier's name.
        var critere = recherche.SearchCriteria.Single(c => c.SelectedProperty!.FullPath == "Fournisseur.Nom");
        critere.SearchValue = "SAIDAL";
        critere.SearchThisCriterionCommand.Execute(null);
        await genere.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var repo = new PaiementsFournisseursRepository(db.Fabrique);
        // The first page, with up to 10 rows.
        var page = await repo.GetPageAsync(recherche.GeneratedLinqPredicate!, 0, 10);
        // Newest first: today's 250 comes before the 100 of three days ago.
        Assert.Equal([250m, 100m], page.Select(p => p.Montant));
        // The supplier navigation is loaded with the page.
        Assert.Equal("SAIDAL", page[0].Fournisseur!.Nom);
        // The count applies the same predicate and sees the two SAIDAL payments.
        Assert.Equal(2, await repo.GetCountAsync(recherche.GeneratedLinqPredicate!));
    }

    /// <summary>Fusion des pharmacies partenaires, le lien portail passe au principal.</summary>
    [Fact]
    public async Task Fusion_de_pharmacies_rattache_les_echanges_et_reprend_le_lien_portail()
    {
        var lien = Guid.NewGuid();
        var principal = new PharmaciePartenaireSet { Nom = "Pharmacie du Centre", Actif = true, SoldeInitial = 10m, SoldeGlobal = 10m };
        var copie = new PharmaciePartenaireSet { Nom = "Pharm. du Centre", Actif = true, SoldeInitial = 5m, PortalPharmacieId = lien };
        await using (var ctx = db.Contexte())
        {
            ctx.AddRange(principal, copie);
            // The first save assigns the pharmacies' ids, which the exchange row needs for its
            // PharmaciePartenaireId.
            await ctx.SaveChangesAsync();
            ctx.Add(new EntreesEchangeRecuSet { PharmaciePartenaireId = copie.Id, DateEntree = DateTime.Today, TotalNet = 40m });
            await ctx.SaveChangesAsync();
        }

        var r = await new PharmaciesPartenairesRepository(db.Fabrique).MergePharmaciesPartenairesAsync(principal.Id, [copie.Id]);

        // No sent exchanges exist, so 0 are repointed, and the copy's portal link moves over to
        // the principal.
        Assert.Equal((1, 1, 0, 5m, true), (r.CopiesSupprimees, r.EchangesRecusRepointes, r.EchangesEnvoyesRepointes, r.SoldeInitialAbsorbe, r.LienPortailRepris));
        await using var verif = db.Contexte();
        var p = await verif.Set<PharmaciePartenaireSet>().SingleAsync(x => x.Id == principal.Id);
        // Initial balances give 10 + 5 = 15, and the global balance is 15 + 40 received = 55.
        Assert.Equal((lien, 15m, 40m, 55m), (p.PortalPharmacieId!.Value, p.SoldeInitial, p.TotalEchangeRecus, p.SoldeGlobal));
        Assert.False(await verif.Set<PharmaciePartenaireSet>().AnyAsync(x => x.Id == copie.Id));
    }

    /// <summary>L'agrégation de fond de la centrale (hôte du CentraleModule) recalcule un produit en file.</summary>
    [Fact]
    public async Task L_agregation_de_la_centrale_recalcule_les_produits_en_file_et_vide_la_file()
    {
        var fournisseur = await Donnees.FournisseurAsync(db, "HYDRAPHARM");
        var (_, lot) = await Donnees.AchatAsync(db, fournisseur.Id, 1800m);
        await using (var ctx = db.Contexte())
        {
            // A sale of 3 units from the lot, dated now, so it falls inside both the 7-day and
            // 30-day windows.
            ctx.Add(new StockTransaction { LigneEntreeId = lot.Id, DepotSetId = lot.DepotSetId, Qte = -3m, StockTransactionType = StockTransactionType.VENTE_LIBRE, LastModified = DateTime.Now });
            // Queues the product for recomputation, which the single DrainOnceAsync pass below
            // must pick up.
            ctx.Add(new StatsRecomputeQueue { ProduitId = lot.ProduitId, EnqueuedAt = DateTime.Now });
            await ctx.SaveChangesAsync();
        }
        var reporter = new StatsProgressReporter();
        var phases = new List<StatsPhase>();
        reporter.ProgressChanged += (_, e) => phases.Add(e.Phase);

        // The aggregator gets a factory so that it opens its own contexts, and a default
        // CancellationToken.
        await new CentraleAggregator(() => db.Contexte(), new CentraleOptions(), new DefaultVelocityCalculator(), reporter).DrainOnceAsync(default);

        await using var verif = db.Contexte();
        var stats = await verif.ProduitStats.SingleAsync(s => s.ProduitId == lot.ProduitId);
        // The last purchase price of 180 is the lot's PrixAchatTtc set by Donnees.AchatAsync.
        Assert.Equal((3m, 3m, fournisseur.Id, 180m), (stats.UnitesVendues7J, stats.UnitesVendues30J, stats.DernierFournisseurId!.Value, stats.DernierPrixAchat));
        // Velocity is 3 units over 7 days, which rounds to 0.4286 at four decimals.
        Assert.Equal(Math.Round(3m / 7m, 4), stats.Velocite);
        Assert.False(await verif.StatsRecomputeQueue.AnyAsync());
        // A single pass reports draining, then idle.
        Assert.Equal([StatsPhase.Draining, StatsPhase.Idle], phases);
    }

    /// <summary>L'onglet Actifs charge (page de RefreshCommand) les seuls actifs ; un fournisseur ouvert et validé est relu changé.</summary>
    [Fact]
    public async Task La_liste_des_fournisseurs_actifs_se_charge_et_un_fournisseur_ouvert_s_enregistre_modifie()
    {
        var actif = await Donnees.FournisseurAsync(db, "CPHARM");
        var ancien = await Donnees.FournisseurAsync(db, "ANCIEN");
        // Attach tracks the detached supplier as unchanged, so setting Actif marks only that
        // column for the update.
        await using (var ctx = db.Contexte()) { ctx.Attach(ancien).Entity.Actif = false; await ctx.SaveChangesAsync(); }
        var repo = new FournisseursRepository(db.Fabrique);
        // The other two dependencies are passed as null!; only the filter and paging members are
        // used here.
        var vm = new FournisseursListViewModel(repo, null!, null!);
        vm.ConfigureFilter(FournisseurStatut.Actifs);

        // Builds the same query that the list's refresh runs: its predicate joined with the Actifs
        // filter set by ConfigureFilter, with its order and page size, for the first page.
        var page = await repo.GetOffsetPaginatedIPKablesAsync(vm.CurrentProjector, vm.RefreshPredicate.AndAlso(vm.BaseFilter), vm.RefreshOrder, vm.PageSize, 0, null, false, vm.Includs);
        Assert.Contains(page, f => f.Id == actif.Id);
        Assert.DoesNotContain(page, f => f.Id == ancien.Id);
        var ouvert = (await repo.GetFirstOrDefaultAsync(f => f.Id.Equals(actif.Id)))!;
        ouvert.Telephone = "021 00 00 00";
        // UpdateAsync saves the entity read by GetFirstOrDefaultAsync; the reload by id then
        // checks the stored value.
        await repo.UpdateAsync(ouvert);
        Assert.Equal("021 00 00 00", (await repo.GetByIdAsync(actif.Id))!.Telephone);
    }
}
