/*
 * Checks that ChifaMedicamentRepository returns the lines of CHIFA factures since a given date,
 * each with its assuré number, rang and code. It also returns a map from code to DCI.
 */
using DalvoNo.Modules.CHIFA;

namespace ChifaModule.Tests;

/// <summary>Vente CHIFA intégrée : les factures CHIFA qui nourrissent la prédiction des produits tueurs.</summary>
public class VenteIntegreeTests
{
    [Fact]
    public async Task Les_lignes_des_factures_recentes_portent_l_assure_et_la_dci_de_leur_code()
    {
        await using var b = await ChifaBase.CreerAsync();
        await HistoriqueTests.RemplirAsync(b, new DateTime(2024, 3, 10));

        // From 1 March, the facture filled on 10 March is kept. From 1 April nothing is, and the
        // DCI map returned alongside is ignored.
        var (lignes, dci) = await new ChifaMedicamentRepository(b.Contexte).GetLignesFacturesPourGrapheAsync(new DateTime(2024, 3, 1));
        var (aucune, _) = await new ChifaMedicamentRepository(b.Contexte).GetLignesFacturesPourGrapheAsync(new DateTime(2024, 4, 1));

        var l = Assert.Single(lignes);
        Assert.Equal(("F0001", "800315001234", "00", "N0001"), (l.NumFact, l.Nss, l.Rang, l.CodeCnas));
        Assert.Equal("METFORMINE", dci["N0001"]);
        Assert.Empty(aucune);
    }
}
