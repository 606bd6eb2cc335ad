/*
 * Two tests. The first reads the invoice lines for the graph from a base seeded by
 * HistoriqueTests.RemplirAsync with an invoice dated 10 March 2024, and checks them against two
 * lower date bounds. The second runs the card eligibility analysis on a card built in memory.
 */
using DalvoNo.Modules.CHIFA;
using DalvoNo.Modules.CHIFA.Services;

namespace ChifaModule.Tests;

/// <summary>Vente CHIFA intégrée : les factures CHIFA qui nourrissent la prédiction des produits tueurs.</summary>
public class VenteIntegreeTests
{
    [Fact]
    public async Task Les_lignes_des_factures_recentes_portent_l_assure_et_la_dci_de_leur_code()
    {
        await using var b = await ChifaBase.CreerAsync();
        await HistoriqueTests.RemplirAsync(b, new DateTime(2024, 3, 10));

        var (lignes, dci) = await new ChifaMedicamentRepository(b.Contexte).GetLignesFacturesPourGrapheAsync(new DateTime(2024, 3, 1));
        // A bound of 1 April falls after the seeded invoice, so no line is expected.
        var (aucune, _) = await new ChifaMedicamentRepository(b.Contexte).GetLignesFacturesPourGrapheAsync(new DateTime(2024, 4, 1));

        var l = Assert.Single(lignes);
        Assert.Equal(("F0001", "800315001234", "00", "N0001"), (l.NumFact, l.Nss, l.Rang, l.CodeCnas));
        // The DCI map is keyed by CNAS code.
        Assert.Equal("METFORMINE", dci["N0001"]);
        Assert.Empty(aucune);
    }

    [Fact]
    public void Un_beneficiaire_a_deux_ordonnances_sur_la_fenetre_peut_encore_facturer()
    {
        // Dates are dd/MM/yyyy strings. The two prescriptions for rank 00 fall on 5 February and 1
        // March, both before the analysis date.
        var carte = new ClientFromChifa
        {
            Rang = "00", Nom = "BENALI", Prenom = "KARIM", DateFinDroits = "31/12/2026",
            Ordonnances = [new OrdonnanceCarte { Rang = "00", Date = "05/02/2024", NumFacture = "F0001" }, new OrdonnanceCarte { Rang = "00", Date = "01/03/2024", NumFacture = "F0002" }],
        };

        var assure = Assert.Single(CarteChifaEligibilityService.Analyser(carte, new DateTime(2024, 3, 10)));

        // Two prescriptions in the window still leave the beneficiary able to bill.
        Assert.Equal((2, true), (assure.NbOrdonnances, assure.PeutFacturer));
    }
}
