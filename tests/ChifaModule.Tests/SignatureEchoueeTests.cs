/*
 * Checks the repair of CHIFA sales whose signature failed. A sale saved as an instance, with no
 * facture number and the service's motif, is matched to a facture found in the CHIFA base for the
 * same assuré and rang. It then takes that facture's number and leaves the instance state. The
 * service works through the officine context factory, the CHIFA context factory and the sales
 * repository, whose validation event must fire for the repaired sale.
 */
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.CHIFA.Services;
using DalvoNo.Modules.Sorties;

namespace ChifaModule.Tests;

/// <summary>Ventes CHIFA à signature échouée : la vente en instance reçoit le n° de la facture CHIFA du jour.</summary>
public class SignatureEchoueeTests
{
    [Fact]
    public async Task L_instance_enregistree_est_numerotee_avec_la_facture_chifa_libre_de_l_assure()
    {
        await using var b = await ChifaBase.CreerAsync();
        var off = b.Officine();
        var ventes = new SortieVenteChifaRepository(off);
        // Counts ApresValidationPrelevements notifications, to check that the repair goes through
        // the repository's validation path.
        int apresValidation = 0;
        ventes.ApresValidationPrelevements += (_, _) => apresValidation++;
        // The sale starts as an instance with an empty facture number and the service's Motif. It
        // is created under a new session and a client with the same NSS and rang as the CHIFA
        // beneficiary.
        var vente = await ventes.AddAsync(new SortieVenteChifaSet
        {
            SessionSet = new SessionSet { PosteSet = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "C1", IsCaisse = true }, DateOuverture = DateTime.Now },
            Date = DateTime.Now, IsInstance = true, NumeroFacture = "", MotifsInstance = VentesChifaSignatureEchoueeService.Motif,
            ClientSet = new ClientSet { Nom = "Benali", Prenom = "Amine", NSS = "800315001234", Rang = "00" }
        });
        await using (var ctx = b.Contexte())
        {
            ctx.Centres.Add(ChifaBase.Complet(new Centre { CodeCentre = "16001" }));
            ctx.Bordereaus.Add(ChifaBase.Complet(new Bordereau { IdBord = 1, NumBord = "B1", CodeCentre = "16001", Etat = 'O' }));
            ctx.Beneficiaires.Add(ChifaBase.Complet(new Beneficiaire { NumAssure = "800315001234", RangAd = "00" }));
            // The facture is dated today, the same day as the sale.
            ctx.Factures.Add(ChifaBase.Complet(new Facture { NumFact = "F0042", NumAssure = "800315001234", RangAd = "00", CodeCentre = "16001", DateFact = DateTime.Now, NumBord = "B1" }));
            await ctx.SaveChangesAsync();
        }

        // The officine factory's result is cast to AppDbContext, the type the service takes.
        var r = await new VentesChifaSignatureEchoueeService(() => (AppDbContext)off(), b.Contexte, ventes).ReparerAsync();

        // A fresh context rereads the sale, so the assertions see what the repair saved rather
        // than tracked entities.
        await using var db = off();
        var relue = await db.Set<SortieVenteChifaSet>().FindAsync(vente.Id);
        // One sale is repaired, none is left unchanged, and the validation event is raised once.
        Assert.Equal((1, 0, 1), (r.Reparees, r.Inchangees, apresValidation));
        Assert.Equal(("F0042", false), (relue!.NumeroFacture, relue.IsInstance));
    }
}
