using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.NomMarques;

namespace Produits.Tests;

/// <summary>
/// The reference lists (here brand names and their manufacturer) are written and listed
/// through their repositories, as their screens do, on the migrated database.
/// </summary>
[Collection("pg")]
public class ListesReferenceTests(PgDatabase pg)
{
    [Fact]
    public async Task Un_nom_de_marque_se_range_sous_son_fabricant_et_se_liste_en_lignes()
    {
        var fabricants = new Repository<Fabricant>(pg.Fabrique);
        var marques = new Repository<NomMarque>(pg.Fabrique);
        var saidal = await fabricants.AddAsync(new Fabricant { Nom = "Saidal", Pays = "Algérie" });
        await marques.AddAsync(new NomMarque { Nom = "Doliprane", FabricantId = saidal.Id, EstPrinceps = true, Description = "" });

        var lignes = await marques.GetOffsetPaginatedIPKablesAsync(
            n => new NomMarqueDto { Id = n.Id, Nom = n.Nom, FabricantId = n.FabricantId, EstPrinceps = n.EstPrinceps },
            n => n.Nom.Contains("olip"), pageNumber: 0);

        var ligne = Assert.IsType<NomMarqueDto>(Assert.Single(lignes));
        Assert.Equal(saidal.Id, ligne.FabricantId);
        Assert.True(ligne.EstPrinceps);
    }
}
