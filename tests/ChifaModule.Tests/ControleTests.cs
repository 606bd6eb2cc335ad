/*
 * Tests four things. First, medical-control opinions read from a test CHIFA database seeded by
 * HistoriqueTests.RemplirAsync plus a control invoice. Second, the choice of a phone number within
 * a family. Third, the insulin coverage rule. Fourth, how CodeRetenuParChifa finds the kept code
 * by comparing line lists taken before and after a send.
 */
using DalvoNo.Modules.CHIFA;
using DalvoNo.Modules.CHIFA.ControleMedical;
using DalvoNo.Modules.CHIFA.Models;
using static DalvoNo.Modules.CHIFA.ControleMedical.AvisControleMedicalRepository;

namespace ChifaModule.Tests;

/// <summary>Avis de contrôle médical, règle CNAS de l'insuline et code retenu par CHIFA.</summary>
public class ControleTests
{
    [Fact]
    public async Task L_avis_de_controle_medical_nomme_le_malade_et_les_medicaments_du_catalogue()
    {
        await using var b = await ChifaBase.CreerAsync();
        await HistoriqueTests.RemplirAsync(b, new DateTime(2024, 3, 10));
        await using (var ctx = b.Contexte())
        {
            // The control invoice uses the same insured and rank as the seeded invoice, so the
            // opinion can name the beneficiary. Its detail line uses catalogue entry N0001.
            ctx.FactureCms.Add(ChifaBase.Complet(new FactureCm
            {
                NumFact = "C0001", NumBord = "B1", CodeCentre = "16001", NumAssure = "800315001234", RangAd = "00",
                DateFact = new DateTime(2024, 3, 12), DecisionCm = 2, MotifCm = "Dose"
            }));
            ctx.DetailFactCms.Add(ChifaBase.Complet(new DetailFactCm { NumFact = "C0001", NumEnr = "N0001", NumLot = "L1", Qte = 3m, QteAccord = 2m, QteRej = 1m, Ppa = 250m, Mont = 750m }));
            await ctx.SaveChangesAsync();
        }

        var avis = Assert.Single(await new AvisControleMedicalRepository(b.Contexte).GetAvisAsync(["C0001"], default));

        var l = Assert.Single(avis.Lignes);
        Assert.Equal(("BENALI KARIM", 2), (avis.Beneficiaire, avis.Decision));
        // The designation joins trade name, dosage, unit, form label and packaging from the
        // catalogue rows seeded in RemplirAsync.
        Assert.Equal("GLUCOPHAGE 850 mg Comprimé B/30", l.Designation);
    }

    [Fact]
    public void Sans_fiche_a_son_rang_le_malade_est_joint_chez_l_assure_dont_le_nom_et_le_lien_sont_dits()
    {
        var famille = new[] { new FicheTelephone("1", "01", "Ali Benali", "0661", 3), new FicheTelephone("1", "00", "Karim Benali", "0550", 5) };

        // Rank 02 has no card of its own, so the number of the insured at rank 00 is returned with
        // that person's name and link. Rank 01 has its own card and gets its number with no label.
        Assert.Equal(("0550", "Karim Benali, Assuré"), ChoisirTelephone(famille, "02"));
        Assert.Equal(("0661", null), ChoisirTelephone(famille, "01"));
    }

    [Fact]
    public void L_insuline_n_est_couverte_qu_au_traitement_specifique_ou_chez_l_enfant()
    {
        // The birthday falls later in the year than the reference day, so the age is 43, not 44;
        // an unparsable date gives null.
        var age = ControleInsulineCnas.AgeEnAnnees("15/06/1980", new DateTime(2024, 3, 1));

        Assert.Equal(43, age);
        // At 43 insulin is covered only with the specific-treatment flag; at 9 it is covered
        // without it.
        Assert.False(ControleInsulineCnas.EstCouverte(age, false));
        Assert.True(ControleInsulineCnas.EstCouverte(age, true));
        Assert.True(ControleInsulineCnas.EstCouverte(9, false));
        Assert.Null(ControleInsulineCnas.AgeEnAnnees("inconnue", DateTime.Today));
    }

    [Fact]
    public void Le_code_retenu_est_celui_de_la_ligne_apparue_au_prix_envoye()
    {
        string[] avant = ["A1;100;L1"];

        // Lines are code;price;lot. After the send only B2 is new, and it sits at 250, the price
        // sent, so B2 is returned. When the new line carries the sent code C3 itself, or the after
        // list is null, the result is null.
        Assert.Equal("B2", CodeRetenuParChifa.Determiner(avant, ["A1;100;L1", "B2;250;L2"], "C3", 250m));
        Assert.Null(CodeRetenuParChifa.Determiner(avant, ["A1;100;L1", "C3;250;L2"], "C3", 250m));
        Assert.Null(CodeRetenuParChifa.Determiner(avant, null, "C3", 250m));
    }
}
