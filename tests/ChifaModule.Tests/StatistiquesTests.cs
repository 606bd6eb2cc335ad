/*
 * Tests the CHIFA statistics repository on a real PostgreSQL base that ChifaBase creates and drops
 * for each test. Rows are seeded and saved through one context. The repository then reads through
 * new contexts from b.Contexte over the period from 1 March to 1 April 2024. The tests check
 * totals that leave out a rejected invoice, the transfer from a bordereau, grouping by centre and
 * by beneficiary type, and invoices with no centre.
 */
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.CHIFA.Statistiques;

namespace ChifaModule.Tests;

/// <summary>Statistiques CHIFA : les agrégats du dépôt sur une base CHIFA PostgreSQL.</summary>
public class StatistiquesTests
{
    [Fact]
    public async Task La_synthese_totalise_les_factures_non_rejetees_et_le_vire_de_la_periode()
    {
        // Disposing drops the test base, including when an assertion fails.
        await using var b = await ChifaBase.CreerAsync();
        await using (var ctx = b.Contexte())
        {
            ctx.Centres.Add(ChifaBase.Complet(new Centre { CodeCentre = "16001", Nom = "ALGER" }));
            // The same insured number with ranks 00 and 01 gives two beneficiaries, expected to
            // come out as "Assuré" and "Enfant".
            ctx.Beneficiaires.AddRange(ChifaBase.Complet(new Beneficiaire { NumAssure = "800315001234", RangAd = "00" }), ChifaBase.Complet(new Beneficiaire { NumAssure = "800315001234", RangAd = "01" }));
            // The bordereau is in state 'V', with 900 transferred, and opens and closes inside the
            // period.
            ctx.Bordereaus.Add(ChifaBase.Complet(new Bordereau { IdBord = 1, NumBord = "B1", CodeCentre = "16001", Etat = 'V', MontVir = 900m, DateOuverture = new DateTime(2024, 3, 1), DateCloture = new DateTime(2024, 3, 20) }));
            // MontFact is the official part plus 100, matching MontAs 100, and each invoice adds
            // MontMaj 10.
            Facture F(string num, string rang, decimal off, char etat = 'F') => ChifaBase.Complet(new Facture
            {
                NumFact = num, NumBord = "B1", NumAssure = "800315001234", RangAd = rang, CodeCentre = "16001",
                DateFact = new DateTime(2024, 3, 10), MontFact = off + 100m, MontOff = off, MontAs = 100m, MontMaj = 10m, Etat = etat
            });
            // F3 is in state 'R'. Every expected total matches F1 and F2 alone, so F3 is left out.
            ctx.Factures.AddRange(F("F1", "00", 600m), F("F2", "01", 400m), F("F3", "00", 999m, etat: 'R'));
            await ctx.SaveChangesAsync();
        }
        // The method group is passed, so the repository opens its own contexts.
        var repo = new ChifaStatistiquesRepository(b.Contexte);
        DateTime du = new(2024, 3, 1), au = new(2024, 4, 1);

        var s = await repo.GetSummaryAsync(du, au);
        var centre = Assert.Single(await repo.GetCentresAsync(du, au));
        var types = await repo.GetTypesBeneficiairesAsync(du, au);

        // TotalFacture is 700 + 500 = 1200. PartCnas is 600 + 400 = 1000. PartOfficine is 100 +
        // 100 = 200. There are two kept invoices, for two beneficiaries (ranks 00 and 01).
        Assert.Equal((1200m, 1000m, 200m, 2, 2), (s.TotalFacture, s.PartCnas, s.PartOfficine, s.NbFactures, s.NbBeneficiaires));
        // 900 is the bordereau's MontVir. 1020 equals the CNAS part of 1000 plus MontMaj 10 on
        // each of the two kept invoices.
        Assert.Equal((900m, 1, 1020m, 1020m), (s.MontantVire, s.NbBordereaux, s.DuCaisse, s.Recouvre));
        // Nb counts the two kept invoices of the centre.
        Assert.Equal(("ALGER (16001)", 2), (centre.Display, centre.Nb));
        Assert.Equal(["Assuré", "Enfant"], types.Select(t => t.Type));
    }

    [Fact]
    public async Task Les_factures_sans_centre_forment_un_centre_sans_nom()
    {
        await using var b = await ChifaBase.CreerAsync();
        await using (var ctx = b.Contexte())
        {
            ctx.Centres.Add(ChifaBase.Complet(new Centre { CodeCentre = "16001", Nom = "ALGER" }));
            ctx.Beneficiaires.Add(ChifaBase.Complet(new Beneficiaire { NumAssure = "800315001234", RangAd = "00" }));
            // The bordereau is open, with no closing date.
            ctx.Bordereaus.Add(ChifaBase.Complet(new Bordereau { IdBord = 1, NumBord = "B1", CodeCentre = "16001", Etat = 'O', DateOuverture = new DateTime(2024, 3, 1) }));
            Facture F(string num, string? centre, decimal total)
            {
                var f = ChifaBase.Complet(new Facture { NumFact = num, NumBord = "B1", NumAssure = "800315001234", RangAd = "00", DateFact = new DateTime(2024, 3, 10), MontFact = total, Etat = 'F' });
                // Complet would have replaced a null centre with "", so the null is set after it.
                f.CodeCentre = centre!;
                return f;
            }
            ctx.Factures.AddRange(F("F1", null, 300m), F("F2", "16001", 200m));
            await ctx.SaveChangesAsync();
        }

        var centres = await new ChifaStatistiquesRepository(b.Contexte).GetCentresAsync(new DateTime(2024, 3, 1), new DateTime(2024, 4, 1));

        // The invoice with no centre forms its own group, with a null code and name, expected
        // before ALGER.
        Assert.Equal([(null, null, 300m), ("16001", "ALGER", 200m)], centres.Select(c => (c.Code, c.Nom, c.Total)));
    }
}
