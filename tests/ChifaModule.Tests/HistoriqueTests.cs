/*
 * Tests consumption history from three sources: invoices in the local database, deliveries read
 * from the card chip, and history lines from CNAS. RemplirAsync seeds one complete invoice and is
 * also used by ExplorationTests and ControleTests. The two converters are checked on in-memory
 * lines. The invoices already billed locally are passed in so that duplicates are dropped.
 */
using DalvoNo.Modules.CHIFA.Historique;
using DalvoNo.Modules.CHIFA.Models;

namespace ChifaModule.Tests;

/// <summary>Historique de consommation d'un assuré : la base de l'officine, la puce et la CNAS.</summary>
public class HistoriqueTests
{
    /// <summary>Une facture de l'assuré avec un médicament du catalogue, sur la base CHIFA de test.</summary>
    internal static async Task RemplirAsync(ChifaBase b, DateTime dateFact, decimal dureeTrait = 30m)
    {
        // Everything goes on one context and is saved once, so the centre, form, medicine,
        // beneficiary and bordereau that the invoice refers to are stored together.
        await using var ctx = b.Contexte();
        ctx.Centres.Add(ChifaBase.Complet(new Centre { CodeCentre = "16001" }));
        ctx.Formes.Add(ChifaBase.Complet(new Forme { CodeForme = "CP", Libelle = "Comprimé" }));
        ctx.Medicaments.Add(ChifaBase.Complet(new Medicament
        {
            NumEnr = "N0001", NomCom = "GLUCOPHAGE", Dosage = "850", Unite = "mg", CodeForme = "CP", Conditionnement = "B/30",
            NomDci = "METFORMINE", CodeDci = "D0001"
        }));
        ctx.Beneficiaires.Add(ChifaBase.Complet(new Beneficiaire { NumAssure = "800315001234", RangAd = "00", Nom = "BENALI", Prenom = "KARIM" }));
        ctx.Bordereaus.Add(ChifaBase.Complet(new Bordereau { IdBord = 1, NumBord = "B1", CodeCentre = "16001" }));
        var f = ChifaBase.Complet(new Facture
        {
            NumFact = "F0001", NumBord = "B1", NumAssure = "800315001234", RangAd = "00", CodeCentre = "16001",
            DateFact = dateFact, MontFact = 500m, MontOff = 400m, MontAs = 100m, Prescripteur = "DR HADDAD"
        });
        ctx.Factures.Add(f);
        // The Posologie field holds $-separated parts; the history test expects "1 cp matin ×
        // après repas", with the first two parts joined by a space and the third after ×.
        ctx.DetailFacts.Add(ChifaBase.Complet(new DetailFact
        {
            NumFact = "F0001", NumEnr = "N0001", NumLot = "L1", Qte = 2m, Ppa = 250m, Mont = 500m, MontAs = 100m,
            DureeTrait = dureeTrait, Remboursable = true, Posologie = "1 cp$matin$après repas$"
        }));
        await ctx.SaveChangesAsync();
    }

    [Fact]
    public async Task Les_factures_de_l_assure_donnent_l_historique_avec_la_designation_du_catalogue()
    {
        await using var b = await ChifaBase.CreerAsync();
        await RemplirAsync(b, new DateTime(2024, 3, 10, 9, 30, 0));

        var ventes = await new HistoriqueConsommationRepository(b.Contexte).GetParNssAsync("800315001234", "00", 40);

        var v = Assert.Single(ventes);
        var l = Assert.Single(v.Lignes);
        Assert.Equal(("F0001", "BENALI KARIM", 400m, 100m), (v.NumeroFacture, v.Beneficiaire, v.PartCnas, v.PartClient));
        // PartCnas is the seeded MontOff, PartClient is MontAs, and Duree is the decimal
        // DureeTrait 30 returned as an integer.
        Assert.Equal(("GLUCOPHAGE 850 mg Comprimé B/30", "METFORMINE", 30, "1 cp matin × après repas"), (l.Produit, l.Dci, l.Duree, l.Posologie));
    }

    [Fact]
    public void Une_delivrance_cnas_deja_facturee_le_meme_jour_n_est_reprise_qu_une_fois_par_facture_locale()
    {
        LigneHistoriqueCnas L() => new() { NumEnr = "N0001", DateFact = "10/03/2024", Qte = "2", Duree = "30", Sp = "01" };
        // The local footprint has a trailing space on the code and an afternoon time, yet it still
        // matches, so codes are compared trimmed and dates by day.
        var locales = new[] { new EmpreinteDelivrance("N0001 ", new DateTime(2024, 3, 10, 14, 30, 0)) };

        var entrees = HistoriqueCnasConvertisseur.Convertir([L(), L()], locales);

        // Of the two identical lines, one is absorbed by the single local invoice and one is kept:
        // one entry, dated at midnight, with one line.
        var e = Assert.Single(entrees);
        Assert.True(e.DepuisCnas);
        Assert.Equal((new DateTime(2024, 3, 10), 1), (e.Date, e.Lignes.Count));
    }

    [Fact]
    public void La_puce_ajoute_les_passages_des_autres_pharmacies_sans_ceux_deja_factures_ici()
    {
        DelivranceCarte D(string fact, string ps) => new() { Rang = "00", NumEnr = "N0001", Qte = 1m, Duree = 30m, DateDeliv = "2024-03-10", NumFacture = fact, CodePs = ps };

        // Arguments are rank 00, own code PS1, locally billed invoice F0001, names by rank, and
        // null.
        var passages = HistoriqueCarteConvertisseur.Convertir(
            [D("F0001", "PS1"), D("X0009", "PS2"), D("F0002", "PS1")], "00", "PS1", ["F0001"],
            new Dictionary<string, string> { ["00"] = "BENALI KARIM" }, null);

        // F0001 is dropped as already billed here. X0009 from PS2 is marked as another pharmacy
        // and F0002 from PS1 is not. The OrderBy only fixes the order for the comparison.
        Assert.Equal(new[] { ("X0009", true), ("F0002", false) },
            passages.Select(p => (p.NumeroFacture, p.EstAutreOfficine)).OrderBy(p => p.EstAutreOfficine ? 0 : 1));
        // With null as the last argument, the product shows as "Code CNAS" followed by the NumEnr.
        Assert.All(passages, p => Assert.Equal(("BENALI KARIM", "Code CNAS N0001"), (p.Beneficiaire, p.Lignes[0].Produit)));
    }
}
