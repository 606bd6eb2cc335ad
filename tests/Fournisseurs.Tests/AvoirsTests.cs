using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.Avoirs;

namespace Fournisseurs.Tests;

/// <summary>Supplier credit notes: a credit note and its line saved as its screens save them (Repository.AddAsync), then read
/// back for the journal. Its screens' Valider runs on the WPF dispatcher.</summary>
public class AvoirsTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    [Fact]
    public async Task Un_avoir_enregistre_avec_sa_ligne_se_relit_au_journal()
    {
        var f = await Donnees.FournisseurAsync(db, "GROSSISTE A");
        var (_, lot) = await Donnees.AchatAsync(db, f.Id, 1800m);
        var repo = new AvoirRepository(db.Fabrique);

        var avoir = await repo.AddAsync(new EntreeAvoirSet { FournisseurId = f.Id, Numero = "AV-1", DateEntree = DateTime.Today, TotalNet = 540m });
        await new Repository<LigneAvoirSet>(db.Fabrique).AddAsync(new LigneAvoirSet { EntreeAvoirSetId = avoir.Id, LigneEntreeSetId = lot.Id, Qte = 3m, TotalNet = 540m });

        var detail = await repo.GetAvoirDetailAsync(avoir.Id);
        Assert.Equal(("AV-1", "GROSSISTE A", 540m), (detail!.Numero, detail.NomFournisseur, detail.TotalNet));
        var ligne = Assert.Single(detail.LigneAvoirSets);
        Assert.Equal((3m, 540m, "DOLIPRANE 1G"), (ligne.Qte, ligne.TotalNet, ligne.LigneEntreeSet.Produit.NomCommercial));
    }
}
