using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Produits;

namespace Produits.Tests;

/// <summary>
/// Merging products: the merge that the catalogue runs once « Oui » (OK) confirms it, with
/// the barcode question answered « Oui ». A new parapharmacy product: saved as the sheet saves it
/// (its base ManyToManyEntityViewModel, with the join read as ParapharmacieViewModel reads it), with
/// a value entered for its category's attribute. The screens' constructors read Application.Current,
/// so their dialog callbacks and Valider command run on WPF only.
/// </summary>
[Collection("pg")]
public class FusionEtFicheParapharmacieTests(PgDatabase pg)
{
    [Fact]
    public async Task Une_fusion_confirmee_rattache_les_lots_du_doublon_et_regenere_leurs_codes_barres()
    {
        ProduitSet Produit(string nom) => new()
        {
            Id = Guid.NewGuid(), NomCommercial = nom, Description = "", CodeBarre = Guid.NewGuid().ToString("N")[..13], Actif = true,
        };
        var (garde, doublon) = (Produit("SPASFON 80MG"), Produit("SPASFON 80 MG"));
        var entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise", Observation = "" };
        await using (var ctx = pg.Fabrique())
        {
            var depot = new DepotSet { Designation = "Réserve", Actif = true };
            ctx.AddRange(depot, garde, doublon, entree);
            await ctx.SaveChangesAsync();
            ctx.Add(new LigneEntreeSet { EntreeId = entree.Id, ProduitId = doublon.Id, DepotSetId = depot.Id, Lot = "L1", Qte = 4m, QteStock = 4m, CodeBarre = "LOT-D1", Observation = "" });
            await ctx.SaveChangesAsync();
        }

        var r = await new ProduitsRepository(pg.Fabrique).MergeProduitsLocallyAsync(garde.Id, [doublon.Id], regenererCodesBarres: true);

        await using var lecture = pg.Fabrique();
        var lot = await lecture.Set<LigneEntreeSet>().AsNoTracking().SingleAsync(l => l.EntreeId == entree.Id);
        var codeCourt = await lecture.Set<ProduitSet>().Where(p => p.Id == garde.Id).Select(p => p.CodeCourt).SingleAsync();
        Assert.Equal((1, 1, garde.Id), (r.CopiesDesactivees, r.LotsRepointed, lot.ProduitId));
        Assert.StartsWith(codeCourt.ToString("D5"), lot.CodeBarre);
        Assert.False(await lecture.Set<ProduitSet>().Where(p => p.Id == doublon.Id).Select(p => p.Actif).SingleAsync());
    }

    /// <summary>The parapharmacy sheet's save and reopening, as ParapharmacieViewModel joins them.</summary>
    private sealed class Fiche(PgDatabase pg) : ManyToManyEntityViewModel<ParapharmacieSet, Guid, CategorieAttributSet, ParapharmacieCategorieAttributSet>(
        [], [], new Repository<ParapharmacieSet, Guid>(pg.Fabrique), [],
        [$"{nameof(ParapharmacieCategorieAttributSet.CategorieAttributSet)}.{nameof(CategorieAttributSet.AttributSet)}"])
    {
        public Task<ParapharmacieSet> EnregistrerAsync() => ValiderNouveau(Entity, null!);
        public Task RouvrirAsync(Guid id) => UpdateAction(new ParapharmacieSet { Id = id });
    }

    [Fact]
    public async Task Deux_produits_nouveaux_s_enregistrent_et_la_valeur_d_attribut_se_relit()
    {
        int categorieId;
        await using (var ctx = pg.Fabrique())
        {
            var categorie = new CategorieSet { Nom = "Solaires " + Guid.NewGuid().ToString("N")[..6], Description = "" };
            var attribut = new AttributSet { Nom = "Indice", Description = "", ValeursPossibles = "" };
            ctx.AddRange(categorie, attribut);
            await ctx.SaveChangesAsync();
            ctx.Add(new CategorieAttributSet { CategorieId = categorie.Id, AttributId = attribut.Id, Order = 1 });
            await ctx.SaveChangesAsync();
            categorieId = categorie.Id;
        }
        var fiche = new Fiche(pg);
        var ids = new List<Guid>();
        foreach (var (nom, indice) in new[] { ("Crème SPF50", "SPF 50"), ("Lait SPF30", "SPF 30") })
        {
            // A new entity as NouveauAction makes it (its command runs on WPF), then the Guid that
            // ParapharmacieViewModel gives before the save (BeforeValiderNouveau).
            fiche.Entity = new ParapharmacieSet();
            fiche.Entity.NomCommercial = nom;
            fiche.Entity.Description = "";
            fiche.Entity.CodeBarre = Guid.NewGuid().ToString("N")[..13];
            fiche.Entity.Id = Guid.NewGuid();
            // Choosing the category: one row per attribute (LoadAttributsForCategorieAsync), then the value typed.
            var cat = (await new Repository<CategorieSet>(pg.Fabrique).GetOffsetPaginatedResultsAsync(c => c.Id == categorieId, string.Empty, 1, 0,
                nameof(CategorieSet.CategorieAttributs), $"{nameof(CategorieSet.CategorieAttributs)}.{nameof(CategorieAttributSet.AttributSet)}")).Single();
            fiche.T2s.Clear();
            foreach (var ca in cat.CategorieAttributs.OrderBy(ca => ca.Order))
                fiche.T2s.Add(new ParapharmacieCategorieAttributSet { CategorieAttributSetId = ca.Id, ProduitId = fiche.Entity.Id, Valeur = string.Empty, CategorieAttributSet = ca });
            fiche.T2s[0].Valeur = indice;
            ids.Add((await fiche.EnregistrerAsync()).Id);
        }

        await using (var ctx = pg.Fabrique())
            Assert.Equal(2, await ctx.Set<ParapharmacieSet>().CountAsync(p => ids.Contains(p.Id)));
        await fiche.RouvrirAsync(ids[1]);
        var valeur = Assert.Single(fiche.T2s);
        Assert.Equal(("Indice", "SPF 30"), (valeur.CategorieAttributSet!.AttributSet.Nom, valeur.Valeur));
    }
}
