/*
 * Tests the CHIFA invoice import analysis. One test builds facts from a displayed invoice and a
 * local sale found by the invoice number, and expects the invoice to be imported. The other two
 * build FaitsFactureImport by hand. They check how a line with no lot at the invoice price, or
 * with an unknown product, blocks both the analysis and the line editor.
 */
using DalvoNo.Modules.CHIFA.Importation;
using DalvoNo.Modules.CHIFA.Importation.Analyse;
using DalvoNo.Modules.CHIFA.Importation.NonImportees;

namespace ChifaModule.Tests;

/// <summary>Import des factures CHIFA : les faits d'une facture affichée, puis son classement.</summary>
public class ImportationTests
{
    /// <summary>
    /// A displayed invoice with one refundable line, product N0001, quantity 2, Ppa 250. Id and
    /// NumFact both take num.
    /// </summary>
    private static FactureImportation Facture(string num) => new()
    {
        Id = num, NumFact = num, DateFact = new DateTime(2024, 3, 10, 9, 0, 0), Etat = 'S', NumAssure = "800315001234", RangAd = "00",
        DetailFacts = [new LigneSortieChifaImportation { NumFact = num, NumEnr = "N0001", MedicamentDisplay = "GLUCOPHAGE 850", Qte = 2m, Ppa = 250m, Remboursable = true }],
    };

    [Fact]
    public void Une_facture_dont_une_vente_porte_le_numero_est_importee_avec_les_lots_sortis()
    {
        // The sold lot carries the same product code and quantity as the invoice line, which is
        // then expected to count as imported.
        var vente = new VenteLocale(7, new DateTime(2024, 3, 10, 9, 5, 0), "AMINA", [new LotSorti("N0001", "GLUCOPHAGE 850", "L1", "613", null, 2m)]);
        // The map is keyed with FacturesNonImportees.Cle of the number, not the raw string, and
        // the test expects the sale to be found this way for F0042.
        var contexte = new ContexteImport { VentesParNumero = { [FacturesNonImportees.Cle("F0042")] = vente } };

        // The current date is the day after the invoice.
        var faits = AnalyseImportRepository.Faits(Facture("F0042"), contexte, BilanNonImportees.Vide, "30 jours", new DateTime(2024, 3, 11));
        var analyse = AnalyseImport.Analyser(faits);

        // VenteId 7 is the id of the sale matched by number.
        Assert.Equal((EtatFactureImport.Importee, 7), (analyse.Etat, analyse.VenteId));
        Assert.Equal(StatutLigneImport.Importee, Assert.Single(analyse.Lignes).Statut);
    }

    [Fact]
    public void Une_facture_a_importer_sans_lot_au_prix_facture_dit_ce_qui_bloque()
    {
        // Product N0001 is known, but its only lot in stock is priced 240 against 250 on the
        // invoice, so no lot is at the invoice price.
        var faits = new FaitsFactureImport
        {
            NumFact = "F0043", DateFact = new DateTime(2024, 3, 10), Rapprochement = StatutImportFacture.AImporter, RapprochementEtabli = true,
            Maintenant = new DateTime(2024, 3, 11),
            Lignes = [new LigneFactureFait("N0001", "GLUCOPHAGE 850", 2m, 250m, null, null, null, true)],
            Catalogue = new Dictionary<string, string> { ["N0001"] = "GLUCOPHAGE 850" },
            Stock = new Dictionary<string, IReadOnlyList<LotDisponible>> { ["N0001"] = [new LotDisponible(1, "GLUCOPHAGE 850", "L1", "613", null, 240m, 10m)] },
        };

        var analyse = AnalyseImport.Analyser(faits);

        Assert.Equal(EtatFactureImport.AImporter, analyse.Etat);
        Assert.Equal(StatutLigneImport.PrixDifferent, Assert.Single(analyse.Lignes).Statut);
        // The to-do text counts the lines with no lot at the CHIFA price, here 1.
        Assert.Contains("1 ligne sans lot au prix CHIFA", analyse.AFaire);
    }

    [Fact]
    public void L_editeur_bloque_les_lignes_sans_fiche_ou_sans_lot_au_prix_facture()
    {
        // The same facts with a second line, N0009, which is in neither Catalogue nor Stock.
        var faits = new FaitsFactureImport
        {
            NumFact = "F0044", DateFact = new DateTime(2024, 3, 10), Rapprochement = StatutImportFacture.AImporter, RapprochementEtabli = true,
            Maintenant = new DateTime(2024, 3, 11),
            Lignes = [new LigneFactureFait("N0001", "GLUCOPHAGE 850", 2m, 250m, null, null, null, true), new LigneFactureFait("N0009", "INCONNU 10", 1m, 100m, null, null, null, true)],
            Catalogue = new Dictionary<string, string> { ["N0001"] = "GLUCOPHAGE 850" },
            Stock = new Dictionary<string, IReadOnlyList<LotDisponible>> { ["N0001"] = [new LotDisponible(1, "GLUCOPHAGE 850", "L1", "613", null, 240m, 10m)] },
        };

        // Each judged line is wrapped in an editor line, with 0m as its second argument.
        var editeur = AnalyseImport.Analyser(faits).LignesJugees.Select(l => new LigneEditeurImport(l, 0m)).ToList();

        // Both lines are blocked, for different reasons: the first has a price gap, and the second
        // is the unknown product, as EstProduitInconnu shows.
        Assert.Equal([EtatLigneEditeur.Bloquee, EtatLigneEditeur.Bloquee], editeur.Select(l => l.Etat));
        Assert.Equal([false, true], editeur.Select(l => l.EstProduitInconnu));
        // RaisonBlocage reads every editor line and opens with the blocking message.
        Assert.StartsWith("⛔ À régler avant tout scan", LigneEditeurImport.RaisonBlocage(editeur));
    }
}
