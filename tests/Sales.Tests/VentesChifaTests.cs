/*
 * Covers CHIFA sale operations on the shared database: settling part of a pending instance,
 * refusing an empty selection, moving a line between instances, the forecast journal of instances
 * due for signature, per-NSS listing of CNAS rejections, and the abridged history preview. Two
 * further tests exercise pure computations: lot selection and treatment duration. VenteAsync
 * builds each scenario in a single save: a product, a 10-box lot, a cash session and a CHIFA sale
 * whose lines take the given quantities at 100 each. Tests keep their data apart by using a
 * different NSS each, and the journal test also filters on its own sale ids.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Sorties;
using DalvoNo.Modules.Sorties.Historique;
using DalvoNo.Modules.Sorties.Instances;
using Microsoft.EntityFrameworkCore;

namespace Sales.Tests;

/// <summary>CHIFA sales with their CNAS rejections, instances settled in part, and a sale's history.</summary>
[Collection(CollectionVentes.Nom)]
public class VentesChifaTests(BaseDeVentes b)
{
    /// <summary>
    /// One repository per test, built on the fixture's context factory.
    /// </summary>
    private readonly SortieVenteChifaRepository _repo = new(b.Fabrique);

    /// <summary>
    /// The instance flag decides between a pending instance with an empty invoice number and an
    /// invoiced sale with a random "F-" number. The saved sale and lines are returned so tests can
    /// use their generated ids.
    /// </summary>
    private async Task<(SortieVenteChifaSet Vente, List<LigneSortieChifaSet> Lignes)> VenteAsync(string nss, bool instance, params decimal[] qtes)
    {
        using var db = b.Fabrique();
        var produit = new ParapharmacieSet { Id = Guid.NewGuid(), NomCommercial = "Amoxicilline", Description = "", CodeBarre = "AM-" + Random.Shared.Next(1000000), Actif = true };
        var entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise" };
        var lot = new LigneEntreeSet { Entree = entree, DepotSet = new DepotSet { Designation = "Officine", Actif = true }, ProduitId = produit.Id, Lot = "L1", Expiration = DateTime.Today.AddYears(1), Qte = 10, PrixVente = 100m, Net = 60m, CodeBarre = produit.CodeBarre, Observation = "" };
        var session = new SessionSet { PosteSet = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "C1", IsCaisse = true }, DateOuverture = DateTime.Now };
        var vente = new SortieVenteChifaSet
        {
            SessionSet = session, Date = DateTime.Now, IsInstance = instance, NumeroFacture = instance ? "" : "F-" + Random.Shared.Next(100000),
            ClientSet = new ClientSet { Nom = "Benali", Prenom = "Amine", NSS = nss, Rang = "00" },
        };
        // Every line draws on the same lot, and its total is 100 × quantity, for example 3 → 300.
        // CodeCNAS is derived from the quantity, so two lines with the same quantity share a code.
        var lignes = qtes.Select(q => new LigneSortieChifaSet { LigneEntreesSet = lot, Qte = q, PrixVente = 100m, TotalVente = 100m * q, CodeCNAS = "C" + q }).ToList();
        foreach (var l in lignes) vente.LigneSortieSets.Add(l);
        db.AddRange(produit, vente);
        await db.SaveChangesAsync();
        return (vente, lignes);
    }

    [Fact]
    public async Task Solder_une_partie_d_une_instance_laisse_le_reste_sur_un_reliquat()
    {
        var (instance, l) = await VenteAsync("1111", true, 3m, 2m);

        // Settles 1 of the 3 boxes on the first line. The call returns the id of the new remainder
        // sale.
        var reliquatId = await _repo.SolderPartiellementAsync(instance.Id, [new(l[0].Id, 1m)], instance.SessionSetId);

        using var db = b.Fabrique();
        var origine = await db.Set<SortieVenteChifaSet>().Include(s => s.LigneSortieSets).SingleAsync(s => s.Id == instance.Id);
        var reliquat = await db.Set<SortieVenteChifaSet>().Include(s => s.LigneSortieSets).SingleAsync(s => s.Id == reliquatId);
        Assert.True(origine.IsInstanceReglee);
        // The original keeps only the settled quantity of 1.
        Assert.Equal([1m], origine.LigneSortieSets.Select(x => x.Qte));
        // The remainder holds 2 = 3 − 1 from the first line plus the untouched second line of 2,
        // hence [2, 2] once sorted.
        Assert.Equal([2m, 2m], reliquat.LigneSortieSets.Select(x => x.Qte).Order());
        // The remainder points back to its origin through ReliquatDeSortieId and stays unsettled
        // itself.
        Assert.Equal(instance.Id, reliquat.ReliquatDeSortieId);
        Assert.False(reliquat.IsInstanceReglee);
    }

    [Fact]
    public async Task Sans_selection_rien_n_est_solde()
    {
        var (instance, _) = await VenteAsync("2222", true, 1m);

        // An empty selection throws. The checks below prove nothing was written: the instance is
        // still unsettled and no remainder refers to it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _repo.SolderPartiellementAsync(instance.Id, [], instance.SessionSetId));

        using var db = b.Fabrique();
        Assert.False((await db.Set<SortieVenteChifaSet>().SingleAsync(s => s.Id == instance.Id)).IsInstanceReglee);
        Assert.False(await db.Set<SortieVenteChifaSet>().AnyAsync(s => s.ReliquatDeSortieId == instance.Id));
    }

    [Fact]
    public async Task Une_ligne_transferee_change_d_instance_et_les_deux_totaux_suivent()
    {
        var (source, l) = await VenteAsync("5555", true, 3m, 2m);
        var (cible, _) = await VenteAsync("5555", true, 1m);

        // Moves the second line, 2 boxes worth 200, from source to target.
        await _repo.TransfererLigneVersInstanceAsync(l[1].Id, cible.Id);

        using var db = b.Fabrique();
        var totaux = await db.Set<SortieVenteChifaSet>().Where(s => s.Id == source.Id || s.Id == cible.Id).ToDictionaryAsync(s => s.Id, s => s.TotalSortie);
        Assert.Equal(cible.Id, (await db.Set<LigneSortieChifaSet>().SingleAsync(x => x.Id == l[1].Id)).SortieId);
        // The source goes from 500 (3 + 2 boxes at 100) to 300. The target goes from 100 to 300
        // after gaining the 200 line, so both totals are recomputed.
        Assert.Equal(300m, totaux[source.Id]);
        Assert.Equal(300m, totaux[cible.Id]);
    }

    [Fact]
    public async Task Le_journal_previsionnel_ne_liste_que_les_instances_a_signer_a_ce_jour()
    {
        // Three instances for one insured person: one due today, one due tomorrow, and one due
        // today but already settled.
        var (aSigner, _) = await VenteAsync("6666", true, 2m, 1m);
        var (plusTard, _) = await VenteAsync("6666", true, 1m);
        var (soldee, _) = await VenteAsync("6666", true, 1m);
        using (var db = b.Fabrique())
        {
            var v = await db.Set<SortieVenteChifaSet>().Where(s => s.ClientSet.NSS == "6666").ToDictionaryAsync(s => s.Id);
            // The signature dates and the settled flag are set in a separate context after
            // creation, because VenteAsync does not take them.
            v[aSigner.Id].DatePrevueSignature = v[soldee.Id].DatePrevueSignature = DateTime.Today;
            v[plusTard.Id].DatePrevueSignature = DateTime.Today.AddDays(1);
            v[soldee.Id].IsInstanceReglee = true;
            await db.SaveChangesAsync();
        }

        // Calls the journal's static projection and signature predicate directly on the
        // repository, with an empty order string.
        var lignes = await _repo.GetOffsetPaginatedIPKablesAsync(InstancesJournalViewModel.Projection,
            InstancesJournalViewModel.PredicatSignatureArrivee(), "", 0, 0);

        // Of the three ids, only aSigner passes: plusTard is not yet due and soldee is settled.
        // Restricting to these ids ignores instances from other tests.
        var i = Assert.IsType<SortieInstanceJournalEntity>(Assert.Single(lignes, l => new[] { aSigner.Id, plusTard.Id, soldee.Id }.Contains(l.Id)));
        // NbProduits 2 counts the two lines, and NbBoites 3 = 2 + 1 boxes. Client is the last name
        // followed by the first name.
        Assert.Equal((aSigner.Id, 2, 3m, "Benali Amine"), (i.Id, i.NbProduits, i.NbBoites, i.Client));
    }

    [Fact]
    public async Task Les_rejets_CNAS_d_un_assure_sont_listes_par_facture()
    {
        // Two invoiced sales for the same NSS; only the first one gets a rejected line.
        var (rejetee, l) = await VenteAsync("3333", false, 1m, 2m);
        await VenteAsync("3333", false, 1m);
        using (var db = b.Fabrique())
        {
            // The second line, with 2 boxes, is marked rejected for an amount of 80.
            var ligne = await db.Set<LigneSortieChifaSet>().SingleAsync(x => x.Id == l[1].Id);
            ligne.IsRejected = true;
            ligne.MtRejete = 80m;
            await db.SaveChangesAsync();
        }

        var rejets = await _repo.GetRejetsNonRegularisesParNssAsync("3333", 20);

        // Only the sale with a rejection is listed, with one rejected line and 80 rejected; the
        // clean sale is absent.
        var r = Assert.Single(rejets);
        Assert.Equal(rejetee.Id, r.SortieId);
        Assert.Equal(1, r.NbLignesRejetees);
        Assert.Equal(80m, r.MontantRejete);
        Assert.Equal("Benali Amine", r.Beneficiaire);
    }

    [Fact]
    public async Task L_apercu_d_une_vente_compte_les_moments_qu_il_ne_montre_pas()
    {
        var (vente, _) = await VenteAsync("4444", false, 1m);
        using (var db = b.Fabrique())
        {
            // Two events dated one and three hours after the sale are added, so the full history
            // has more than one moment.
            db.AddRange(
                new SortieEvenementSet { SortieId = vente.Id, Date = DateTime.Now.AddHours(1), Type = "Facture", Avant = "A-1", Apres = "A-2", Nature = nameof(SortieVenteChifaSet) },
                new SortieEvenementSet { SortieId = vente.Id, Date = DateTime.Now.AddHours(3), Type = "Suppression", Nature = nameof(SortieVenteChifaSet) });
            await db.SaveChangesAsync();
        }
        var depot = new SortieEvenementsRepository();

        var tout = await depot.HistoriqueAsync(vente.Id);
        // The preview is asked for a single moment.
        var apercu = await depot.ApercuVenteChifaAsync(vente.Id, 1);

        Assert.True(tout!.Count > 1);
        Assert.Single(apercu!.Historique);
        // NbMomentsMasques counts what the preview leaves out: the full history count minus the
        // one moment shown.
        Assert.Equal(tout.Count - 1, apercu.NbMomentsMasques);
        Assert.Equal("Benali Amine", apercu.Client);
    }

    [Fact]
    public void Une_ordonnance_qui_repete_un_produit_garde_ses_deux_lignes()
    {
        var produit = new SPMedicament { Id = Guid.NewGuid(), NomCommercial = "Doliprane", Remboursable = true };
        // A single candidate lot with 10 boxes in stock serves the product.
        var lot = new LigneEntreeSet { Id = 1, ProduitId = produit.Id, Produit = produit, QteStock = 10m, PrixVente = 100m, MargeReelle = 20m };

        // Two prescription lines name the same product, with 1 and 2 boxes. The lot dictionary is
        // keyed by product id, and 0.8 is passed as given.
        var choix = new DalvoNo.Modules.Sorties.Ventes.VenteChifa.ChifaLotSelectorService().EssayerChoisirMeilleursLots(
            [new(produit.Id, 1m), new(produit.Id, 2m)], new Dictionary<Guid, List<LigneEntreeSet>> { [produit.Id] = [lot] }, 0.8m);

        // The optimal choice keeps one justification per prescription line, not one merged entry
        // per product.
        Assert.Equal(2, choix!.Optimal.Justifications.Count);
    }

    [Fact]
    public void Une_duree_de_traitement_exacte_ne_prend_pas_un_jour_de_plus()
    {
        // 90 units at 0.3 three times a day last exactly 100 days.
        Assert.Equal(100, DalvoNo.Modules.Sorties.LignesSorties.TraitementChifa.DureeAdaptee([(90m, 1)], 0.3, 3));
    }
}
