using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;

namespace Fournisseurs.Tests;

public class CommandesTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    /// <summary>Un bon créé depuis les suggestions (quantité > 0 seulement), puis le journal : lignes, envoi, suppression.</summary>
    [Fact]
    public async Task Bon_cree_depuis_les_suggestions_passe_au_journal_puis_est_envoye_et_supprime()
    {
        var fournisseur = await Donnees.FournisseurAsync(db, "HYDRAPHARM");
        var (_, lot) = await Donnees.AchatAsync(db, fournisseur.Id, 500m);
        await using (var ctx = db.Contexte())
            foreach (var qte in new[] { 6m, 0m })
                await ctx.Database.ExecuteSqlAsync($"""
                    INSERT INTO "Suggestion" ("Id", "ProduitId", "Quantite", "Date", "CreatedAt", "UpdatedAt")
                    VALUES ({Guid.NewGuid()}, {lot.ProduitId}, {qte}, {DateTime.Today}, {DateTime.Now}, {DateTime.Now})
                    """);
        var repo = new CommandeRepository(db.Fabrique);

        var lignes = await repo.BuildSuggestionsAsync(true, FiltreTypeProduit.Tous, false);
        var suggeree = Assert.Single(lignes);
        Assert.Equal((lot.ProduitId, 6m), (suggeree.ProduitId, suggeree.QteSuggere));

        var commande = new CommandeSet { Id = Guid.NewGuid(), FournisseurId = fournisseur.Id, Statut = CommandeStatut.Brouillon, Observation = "", TotalLignes = 1, TotalQte = 6m, TotalMontant = 108m };
        commande.Lignes.Add(new LigneCommandeSet { Id = Guid.NewGuid(), ProduitId = suggeree.ProduitId, QteSuggere = 6m, QteCommandee = 6m, PrixAchat = 18m, TypeBonus = TypeBonus.UG_Qte, ValeurBonus = 1m });
        await repo.CreateCommandesAsync([commande]);

        var entree = Assert.Single(await repo.GetCommandesAsync(fournisseur.Id, null, null, null));
        Assert.Equal(("HYDRAPHARM", CommandeStatut.Brouillon, 108m), (entree.FournisseurNom, entree.Statut, entree.TotalMontant));
        var journal = new CommandesJournalViewModel(repo, null!);
        journal.DisplayEntity.Execute(entree); // consulting the order, as a double click on its row does
        for (int i = 0; i < 100 && journal.DisplayedEntity is null; i++) await Task.Delay(50);
        var ligne = Assert.Single(Assert.IsType<CommandeJournalEntry>(journal.DisplayedEntity).Lignes);
        Assert.Equal(("DOLIPRANE 1G", 6m, 1m), (ligne.NomProduit, ligne.QteCommandee, ligne.Gratuites));

        await repo.SetCommandeStatutAsync(commande.Id, CommandeStatut.Envoyee);
        Assert.Single(await repo.GetCommandesAsync(null, CommandeStatut.Envoyee, null, null));
        await repo.DeleteCommandeAsync(commande.Id);
        await using var verif = db.Contexte();
        Assert.False(await verif.Set<LigneCommandeSet>().AnyAsync(l => l.CommandeId == commande.Id));
    }

    /// <summary>Les suggestions de la famille choisie, à la couverture choisie : en « besoins seulement », celles à quantité
    /// positive et les articles épinglés même à 0 ; hors « besoins seulement », toutes ; un produit d'une autre famille reste de côté.</summary>
    [Fact]
    public async Task Les_suggestions_suivent_la_famille_les_epingles_et_la_couverture()
    {
        var fournisseur = await Donnees.FournisseurAsync(db, "CEPRO");
        var (_, autre) = await Donnees.AchatAsync(db, fournisseur.Id, 500m);   // neither medicine nor parapharmacy
        var creme = new ParapharmacieSet { Id = Guid.NewGuid(), NomCommercial = "Crème", Description = "", CodeBarre = "CR-" + Random.Shared.Next(1000000), Actif = true };
        var gel = new ParapharmacieSet { Id = Guid.NewGuid(), NomCommercial = "Gel", Description = "", CodeBarre = "GE-" + Random.Shared.Next(1000000), Actif = true };
        await using (var ctx = db.Contexte())
        {
            ctx.AddRange(creme, gel);
            await ctx.SaveChangesAsync();
            foreach (var (produitId, qte) in new[] { (creme.Id, 4m), (creme.Id, 0m), (autre.ProduitId, 6m), (gel.Id, 0m) })
                await ctx.Database.ExecuteSqlAsync($"""
                    INSERT INTO "Suggestion" ("Id", "ProduitId", "Quantite", "Date", "CreatedAt", "UpdatedAt")
                    VALUES ({Guid.NewGuid()}, {produitId}, {qte}, {DateTime.Today}, {DateTime.Now}, {DateTime.Now})
                    """);
        }
        var repo = new CommandeRepository(db.Fabrique);

        var besoins = await repo.BuildSuggestionsAsync(true, FiltreTypeProduit.Parapharmacie, false, 15, [gel.Id]);
        var toutes = await repo.BuildSuggestionsAsync(false, FiltreTypeProduit.Parapharmacie, false, 15, [gel.Id]);

        Assert.Equal(new[] { (creme.Id, 4m, 15), (gel.Id, 0m, 15) }.OrderBy(x => x.Item1),
                     besoins.Select(l => (l.ProduitId, l.QteSuggere, l.CouvertureViseeJours)).OrderBy(x => x.Item1));
        Assert.Equal(new[] { (creme.Id, 0m, 15), (creme.Id, 4m, 15), (gel.Id, 0m, 15) }.OrderBy(x => x.Item1).ThenBy(x => x.Item2),
                     toutes.Select(l => (l.ProduitId, l.QteSuggere, l.CouvertureViseeJours)).OrderBy(x => x.Item1).ThenBy(x => x.Item2));
        await using var fin = db.Contexte();   // the class shares its database: the other test counts the positive suggestions
        await fin.Database.ExecuteSqlAsync($"""DELETE FROM "Suggestion" WHERE "ProduitId" IN ({creme.Id}, {autre.ProduitId}, {gel.Id})""");
    }

    /// <summary>Un quota noté sans quantité n'est pas une note claire : la rupture notée avant chez ce grossiste reste.</summary>
    [Fact]
    public void Un_quota_sans_quantite_laisse_la_rupture_notee()
    {
        var fid = Guid.NewGuid();
        var ligne = new LigneCommandeSet();
        CentraleCommandesViewModel.MemoriserAnnonce(ligne, fid, DisponibiliteFournisseur.NON_DISPONIBLE, 0m, DateTime.Today);
        CentraleCommandesViewModel.MemoriserAnnonce(ligne, fid, DisponibiliteFournisseur.DISPONIBLE_QUOTA, 0m, DateTime.Now);
        Assert.Equal((true, false, DateTime.Today), (ligne.FournisseursEnRupture.Contains(fid), ligne.QuotasConnus.ContainsKey(fid), ligne.DatesAnnonces[fid]));
    }

    /// <summary>Le solde s'impute aux factures les plus récentes d'abord ; seule la part échue avant aujourd'hui compte en retard.</summary>
    [Fact]
    public void Du_avant_l_horizon_impute_le_solde_aux_factures_recentes()
    {
        var j = DateTime.Today;
        var factures = new List<(DateTime, decimal, DateTime?, int)> { (j.AddDays(-10), 80m, j.AddDays(3), 1), (j.AddDays(-1), 100m, j.AddDays(-5), 2) };
        Assert.Equal((150m, 100m), CommandeRepository.DuAvant(150m, factures, j, j.AddDays(7)));
        Assert.Equal((50m, 0m), CommandeRepository.DuAvant(150m, [(j.AddDays(-10), 80m, j.AddDays(3), 1), (j.AddDays(-1), 100m, null, 2)], j, j.AddDays(7)));
    }

    /// <summary>Pic de saison : moyenne sur le bloc entier de 14 j (dénominateur fixe), à égalité le bloc le plus tôt.</summary>
    [Fact]
    public void Pic_sur_14_jours_garde_le_premier_bloc_a_egalite()
        => Assert.Equal((4m, 7), CommandeRepository.PicEtDebutSur14Jours(new Dictionary<int, decimal> { [14] = 28m, [20] = 28m }, 35));
}
