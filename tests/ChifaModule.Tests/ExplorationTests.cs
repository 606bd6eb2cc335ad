/*
 * Runs the beneficiary and bordereau repositories against a test database from ChifaBase, seeded
 * through its context. The tests check which invoices each repository returns, in what order, and
 * with which joined beneficiary and medicine data.
 */
using DalvoNo.Modules.CHIFA.Exploration;
using DalvoNo.Modules.CHIFA.Models;
using System.Linq;

namespace ChifaModule.Tests;

/// <summary>Exploration de la base CHIFA : le dépôt des bénéficiaires sur PostgreSQL.</summary>
public class ExplorationTests
{
    [Fact]
    public async Task Les_factures_d_un_beneficiaire_sont_celles_de_son_rang_les_plus_recentes_d_abord()
    {
        // Await using disposes the test database at the end; seeding and the repository each work
        // on a context taken from b.Contexte.
        await using var b = await ChifaBase.CreerAsync();
        await using (var ctx = b.Contexte())
        {
            ctx.Centres.Add(new Centre { CodeCentre = "16001", Nom = "Alger" });
            ctx.Beneficiaires.AddRange(
                new Beneficiaire { NumAssure = "800315001234", RangAd = "00", Nom = "BENALI" },
                new Beneficiaire { NumAssure = "800315001234", RangAd = "01", Nom = "BENALI" });
            ctx.Bordereaus.Add(ChifaBase.Complet(new Bordereau { IdBord = 1, NumBord = "B1", CodeCentre = "16001" }));
            ctx.Factures.AddRange(new[] {
                new Facture { NumFact = "F0001", NumAssure = "800315001234", RangAd = "00", NumBord = "B1", CodeCentre = "16001", DateFact = new DateTime(2024, 1, 5), MontFact = 1000m },
                new Facture { NumFact = "F0002", NumAssure = "800315001234", RangAd = "00", NumBord = "B1", CodeCentre = "16001", DateFact = new DateTime(2024, 3, 9), MontFact = 500m },
                new Facture { NumFact = "F0003", NumAssure = "800315001234", RangAd = "01", NumBord = "B1", CodeCentre = "16001", DateFact = new DateTime(2024, 2, 1), MontFact = 200m } }.Select(ChifaBase.Complet));
            await ctx.SaveChangesAsync();
        }

        // The repository receives the Contexte method as a factory rather than an open context.
        var factures = await new BeneficiaireRepository(b.Contexte).GetFacturesAsync("800315001234", "00");

        // F0003 belongs to rank 01 and is left out; of the two rank 00 invoices, the later one,
        // F0002, comes first.
        Assert.Equal(new[] { "F0002", "F0001" }, factures.Select(f => f.NumFact));
    }

    [Fact]
    public async Task Le_detail_d_un_bordereau_liste_ses_factures_avec_beneficiaire_et_medicaments()
    {
        await using var b = await ChifaBase.CreerAsync();
        await HistoriqueTests.RemplirAsync(b, new DateTime(2024, 3, 10));

        // RemplirAsync seeded one invoice, F0001, on bordereau B1 with one detail line.
        var factures = await new BordereauRepository(b.Contexte).GetFacturesForReconciliationAsync("B1");

        var f = Assert.Single(factures);
        var m = Assert.Single(f.Medicaments);
        // MontOff 400 is the seeded official share, the name joins surname and first name, the
        // medicine is the catalogue trade name, and Mont is the line amount 500.
        Assert.Equal(("F0001", "BENALI KARIM", 400m), (f.NumFact, f.BeneficiaireNom, f.MontOff));
        Assert.Equal(("N0001", "GLUCOPHAGE", 500m), (m.NumEnr, m.Medicament, m.Mont));
    }
}
