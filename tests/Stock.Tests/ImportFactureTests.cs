/*
 * Drives the supplier-invoice import from a parsed invoice to a receipt. Facture builds a parse
 * result, and AnalyseFactureImport.ApparierAsync matches its supplier and lines against a small
 * in-memory catalogue, sending unresolved lines to the StandIn delegate. InvoiceMaterializer.Build
 * then turns the result into a receipt. Manual choices become observations, which
 * ApprentissageFactureRepository stores and loads back so that InvoiceMatcher.ResoudreSansIA can
 * resolve the same line on a later invoice.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Core.AI;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import.Apprentissage;

namespace Stock.Tests;

/// <summary>
/// A supplier invoice read by the AI is matched to the catalogue (pass 2 answered by the AI stand-in,
/// stubs/AiProxy) and becomes a receipt; a product chosen by hand is learnt for the next invoice.
/// </summary>
public class ImportFactureTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    /// <summary>
    /// A fixed catalogue of two suppliers and three products. The ids are new on each run, so tests
    /// compare against these fields rather than literal values.
    /// </summary>
    private static readonly FournisseurLite Hydra = new(Guid.NewGuid(), "HYDRAPHARM");
    private static readonly ProduitLite Doli1000 = new(Guid.NewGuid(), "DOLIPRANE 1000 MG COMPRIME");
    private static readonly ProduitLite Doli500 = new(Guid.NewGuid(), "DOLIPRANE 500 MG COMPRIME");
    private static readonly ProduitLite Augmentin = new(Guid.NewGuid(), "AUGMENTIN 1 G SACHET");
    private static readonly List<FournisseurLite> Fournisseurs = [Hydra, new(Guid.NewGuid(), "BIOPURE")];
    private static readonly List<ProduitLite> Produits = [Doli1000, Doli500, Augmentin];

    /// <summary>
    /// Every line gets quantity 2, pre-tax price 100 and Ppa 150; only the names vary between
    /// tests.
    /// </summary>
    private static InvoiceParseResult Facture(params string[] noms) => new()
    {
        Fournisseur = new FournisseurDraft { Nom = "Hydrapharm SARL" },
        Numero = "F-12", DateEntree = "10/12/2026",
        LigneEntrees = noms.Select(n => new LigneItemDraft { NomCommercial = n, Qte = 2, PrixHt = 100, Ppa = 150 }).ToList(),
    };

    /// <summary>
    /// Answers the match prompt synchronously: AiProxy.Reponses.Repondre replies to the prompt, and
    /// ReponseJsonIA.Lire parses that reply into an InvoiceMatchResponse.
    /// </summary>
    private static Task<AiAnalysisResult<InvoiceMatchResponse>> StandIn(string prompt)
        => Task.FromResult(ReponseJsonIA.Lire<InvoiceMatchResponse>(AiProxy.Reponses.Repondre(prompt, 0)));

    [Fact]
    public async Task Une_facture_lue_est_appariee_par_le_stand_in_et_devient_une_entree()
    {
        var lu = Facture("Doliprane 1000 mg cpr", "Augmentin 1g sachet", "Doliprane 500 mg comprime");
        AnalyseFactureImport.PreparerLignes(lu);

        var r = await AnalyseFactureImport.ApparierAsync(lu, Fournisseurs, Produits, null, StandIn);
        var entree = InvoiceMaterializer.Build(r.Facture, 1);

        // All three lines end up matched and keep invoice order in the receipt, although only one
        // was resolved without the AI.
        Assert.Equal((1, 1, 0), (r.NbSansIA, r.NbLots, r.LotsEnEchec));
        Assert.Equal(Hydra.Id, entree.FournisseurId);
        Assert.Equal([Doli1000.Id, Augmentin.Id, Doli500.Id], entree.LigneEntrees.Select(l => l.ProduitId));
        Assert.Equal(3, r.Facture.MatchedCount);
    }

    [Fact]
    public async Task Un_produit_choisi_a_la_main_est_reconnu_sur_la_facture_suivante()
    {
        var lu = Facture("PARA 1G");
        var r = await AnalyseFactureImport.ApparierAsync(lu, Fournisseurs, Produits, null, StandIn);
        var entree = InvoiceMaterializer.Build(r.Facture, 1);
        Assert.Equal(MatchStatus.Unmatched, r.Facture.Lines[0].Status);
        var revue = AnalyseFactureImport.Revues(entree, r.Facture)[0];
        // Setting ProduitId on the review line plays the user's manual choice for the unmatched
        // line.
        revue.Line.ProduitId = Doli1000.Id;

        var observations = AnalyseFactureImport.Observer(entree, lu,
            [new LigneValidee(revue.AiNomCommercial, revue.ProduitChoisiALaMain, revue.ValeursLues, revue.Line)], ApprentissageFacture.Vide);
        var apprentissage = new ApprentissageFactureRepository(db.Contexte);
        await apprentissage.EnregistrerAsync(observations, DateTime.Now);
        var appris = await apprentissage.ChargerAsync();

        // The next invoice carries the same line name and supplier; resolved without the AI, that
        // line now maps to the product chosen by hand.
        var suivante = InvoiceMatcher.ResoudreSansIA(Facture("PARA 1G"), Fournisseurs, Produits, appris);
        Assert.Equal(Hydra.Id, suivante.Fournisseur?.Id);
        Assert.Equal(Doli1000.Id, suivante.Produits[0].Id);
    }

    [Fact]
    public async Task Une_date_sans_zero_se_lit_jour_mois_et_une_shp_sans_virgule_reste_au_bareme()
    {
        var lu = Facture("Doliprane 1000 mg cpr");
        lu.LigneEntrees[0].Expiration = "5/3/2027";
        lu.LigneEntrees[0].Shp = 15m;

        var r = await AnalyseFactureImport.ApparierAsync(lu, Fournisseurs, Produits, null, StandIn);
        var ligne = Assert.Single(InvoiceMaterializer.Build(r.Facture, 1).LigneEntrees);

        // The expiration string is read day first, so 5/3 means month 3, and the date kept is that
        // month's last day, the 31st; an Shp of 15 is stored as 0.15.
        Assert.Equal(((DateTime?)new DateTime(2027, 3, 31), 0.15m), (ligne.Expiration, ligne.Shp));
    }
}
