/*
 * Exercises the CHIFA projections against a throwaway CHIFA base: chronic patients of the month,
 * the bilan of signed factures not imported, and chronic patients who have not come back. Each
 * test fills the base with one delivery of a chosen treatment length, then asks a repository about
 * a reference date. The non-returned check also reads client fiches from the officine database,
 * through a separate context factory.
 */
using DalvoNo.Modules.CHIFA.Importation.NonImportees;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.CHIFA.Projections;
using DalvoNo.Modules.CHIFA.Projections.NonRevenus;
using DalvoNo.Models;

namespace ChifaModule.Tests;

/// <summary>Patients chroniques et factures signées non importées.</summary>
public class ProjectionsTests
{
    [Fact]
    public async Task Un_traitement_long_qui_finit_ce_mois_fait_du_beneficiaire_un_client_chronique_du_mois()
    {
        await using var b = await ChifaBase.CreerAsync();
        // 90 jours délivrés le 1er janvier : fin le 31 mars.
        await HistoriqueTests.RemplirAsync(b, new DateTime(2024, 1, 1), dureeTrait: 90m);

        // The reference date of 5 March selects March 2024 as the current month.
        var r = await new ProjectionsChroniquesRepository(b.Contexte).GetClientsChroniquesDuMoisAsync(new DateTime(2024, 3, 5));

        var p = Assert.Single(r.Patients);
        var produit = Assert.Single(r.Produits);
        // A treatment covering 90 days qualifies, and its end date becomes the patient's next due
        // date.
        Assert.Equal(("BENALI KARIM", new DateTime(2024, 3, 31), "GLUCOPHAGE 850 Comprimé B/30"), (p.Nom, p.ProchaineEcheance, p.Produits));
        Assert.Equal((2m, "Mars 2024"), (produit.QteMoisCourant, r.MoisCourantLabel));
    }

    [Fact]
    public async Task Un_traitement_court_n_est_pas_chronique()
    {
        await using var b = await ChifaBase.CreerAsync();
        // Thirty days delivered on 1 March end within the month, yet the patient is not counted,
        // because the treatment is short.
        await HistoriqueTests.RemplirAsync(b, new DateTime(2024, 3, 1), dureeTrait: 30m);

        var r = await new ProjectionsChroniquesRepository(b.Contexte).GetClientsChroniquesDuMoisAsync(new DateTime(2024, 3, 5));

        Assert.Empty(r.Patients);
    }

    [Fact]
    public async Task Base_chifa_injoignable_le_bilan_des_non_importees_le_dit_sans_liste()
    {
        // The second factory throws on every call, so reading the CHIFA base fails.
        var repo = new FacturesNonImporteesRepository(() => null!, () => throw new InvalidOperationException("hors ligne"));

        var bilan = await repo.LireAsync(30, new DateTime(2024, 3, 10));

        // The failure is reported through the bilan's state with a count of zero, not as an
        // exception.
        Assert.Equal((EtatBilanNonImportees.BaseChifaInjoignable, 0), (bilan.Etat, bilan.Nombre));
    }

    [Fact]
    public async Task Un_chronique_non_revenu_apres_le_seuil_est_liste_avec_sa_fiche_de_l_officine()
    {
        await using var b = await ChifaBase.CreerAsync();
        // 30 jours délivrés le 1er janvier : couverture finie le 31 janvier, 75 jours de retard au 15 avril.
        await HistoriqueTests.RemplirAsync(b, new DateTime(2024, 1, 1), dureeTrait: 30m);
        var officine = b.Officine();
        using (var db = officine())
        {
            // This officine fiche carries the same NSS and rang as the CHIFA beneficiary and
            // supplies the mixed-case name and the telephone seen in the result.
            db.Add(new ClientSet { Nom = "Benali", Prenom = "Karim", NSS = "800315001234", Rang = "00", Telephone = "0550", Actif = true });
            await db.SaveChangesAsync();
        }

        var repo = new ChroniquesNonRevenusRepository(b.Contexte, officine);
        // A threshold of 60 days lets the 75-day delay through.
        var p = Assert.Single(await repo.GetAsync(new DateTime(2024, 4, 15), 60));

        Assert.Equal(("Benali Karim", "0550", 75), (p.Nom, p.Telephone, p.JoursRetard));
        // On 15 March the delay is 29 days of February plus 15, that is 44, which is under the
        // 60-day threshold, so nobody is listed.
        Assert.Empty(await repo.GetAsync(new DateTime(2024, 3, 15), 60));
    }
}
