using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Produits;
using DalvoNo.Modules.Produits.Parapharmacie.Categories;
using DalvoNo.Modules.Produits.Marges;

namespace Produits.Tests;

/// <summary>
/// A parapharmacy product is published on the shop window in bulk and given a minimum
/// margin, through the repositories its grid uses.
/// </summary>
[Collection("pg")]
public class ParapharmacieTests(PgDatabase pg)
{
    [Fact]
    public async Task Un_produit_se_publie_en_vitrine_et_garde_sa_marge_minimum()
    {
        var id = Guid.NewGuid();
        await using (var ctx = pg.Fabrique())
        {
            ctx.Add(new ParapharmacieSet { Id = id, NomCommercial = "Crème SPF50", Description = "", CodeBarre = id.ToString("N")[..13], Actif = true });
            await ctx.SaveChangesAsync();
        }
        var produits = new ProduitsRepository(pg.Fabrique);
        var marges = new MargesRepository(() => (AppDbContext)pg.Fabrique());

        await produits.SetVitrineAsync(id, false, 1200m);
        await produits.SetVitrinePublieBulkAsync([id], true);
        Assert.Contains(id, await produits.GetProduitIdsPubliesAsync());
        Assert.Equal((true, 1200m), (await produits.GetVitrineStatesAsync([id]))[id]);

        await marges.DefinirMinimumAsync(id, 0.25004m);
        Assert.Equal(0.25m, await marges.GetMinimumAsync(id));
        await marges.DefinirMinimumAsync(id, 0m);
        Assert.Empty(await marges.GetMinimumsAsync([id]));
    }

    /// <summary>The categories tab lists the first page of categories (page index 0).</summary>
    [Fact]
    public async Task L_onglet_des_categories_liste_les_premieres_categories()
    {
        var repo = new Repository<Categorie>(pg.Fabrique);
        await repo.AddAsync(new Categorie { Nom = "Solaires", Description = "" });
        var lignes = await new CategoryViewModel(repo).LireAsync();
        Assert.Contains(lignes, l => l.Nom == "Solaires");
    }
}
