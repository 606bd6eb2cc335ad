/*
 * Checks the CNAS reconciliation over a CHIFA database. Bordereaux are seeded with their
 * transferred amount and factures with their shares. The repository then compares what was
 * transferred with what was expected and lists the factures left unpaid. The local function F
 * gives every facture the same assuré, centre and date, so only the number, bordereau, share and
 * state vary.
 */
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.CHIFA.Reconciliation;

namespace ChifaModule.Tests;

/// <summary>Rapprochement CNAS : le dépôt sur une base CHIFA PostgreSQL.</summary>
public class ReconciliationTests
{
    [Fact]
    public async Task Le_rapprochement_oppose_le_vire_a_l_attendu_et_liste_les_factures_non_payees()
    {
        await using var b = await ChifaBase.CreerAsync();
        await using (var ctx = b.Contexte())
        {
            ctx.Centres.Add(ChifaBase.Complet(new Centre { CodeCentre = "16001" }));
            ctx.Beneficiaires.Add(ChifaBase.Complet(new Beneficiaire { NumAssure = "800315001234", RangAd = "00", Nom = "BENALI", Prenom = "KARIM" }));
            ctx.Bordereaus.AddRange(
                ChifaBase.Complet(new Bordereau { IdBord = 1, NumBord = "B1", CodeCentre = "16001", Etat = 'V', MontVir = 900m }),
                ChifaBase.Complet(new Bordereau { IdBord = 2, NumBord = "B2", CodeCentre = "16001", Etat = 'C' }));
            // MontFact is always MontOff plus a fixed 100 of MontAs.
            Facture F(string num, string bord, decimal off, char etat = 'F') => ChifaBase.Complet(new Facture
            {
                NumFact = num, NumBord = bord, NumAssure = "800315001234", RangAd = "00", CodeCentre = "16001",
                DateFact = new DateTime(2024, 3, 10), MontFact = off + 100m, MontOff = off, MontAs = 100m, Etat = etat, Signature = "<signature/>"
            });
            // B1 holds F1 and F2 (600 + 400 = 1000). B2 holds F3 and F5, and F5's state differs
            // from all the others.
            ctx.Factures.AddRange(F("F1", "B1", 600m), F("F2", "B1", 400m), F("F3", "B2", 250m),
                F("F5", "B2", 999m, etat: 'A'));
            await ctx.SaveChangesAsync();
        }
        var repo = new ChifaReconciliationRepository(b.Contexte);

        // The period from 1 March to 1 April covers every facture dated 10 March. Every facture
        // carries a signature, so signeesUniquement excludes none.
        var r = await repo.GetReconciliationAsync(new DateTime(2024, 3, 1), new DateTime(2024, 4, 1), signeesUniquement: true);

        // Only B1 contributes: 1000 expected against 900 transferred gives an ecart of 900 − 1000
        // = −100, on one bordereau.
        Assert.Equal((1000m, 900m, -100m, 1), (r.TotalAttendu, r.TotalVire, r.EcartTotal, r.NbBordereauxEcart));
        var nonPayee = Assert.Single(r.FacturesNonPayees);
        // F3 is the only unpaid facture listed, for its 250. F5 is left out even though it shares
        // F3's bordereau.
        Assert.Equal(("F3", "BENALI KARIM", 250m), (nonPayee.NumFact, nonPayee.BeneficiaireNom, r.MontantNonPaye));
    }
}
