/*
 * Saves preparations and counter sales that carry pharmacy services through the generic Repository
 * the screens use. The results are then read back as the till's pending list, the stock and the
 * ticket read them. PrerequisAsync creates the shared starting point for both tests: a lot of 10
 * units at 100, a service priced 150 and an open till session. The first test checks that a
 * pending preparation keeps its lines and services and already takes its units out of stock. The
 * second checks that services sold with a counter sale reach its ticket and its payment.
 */
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Modules.Sorties.Ventes.VenteLibre;
using Microsoft.EntityFrameworkCore;

namespace Sales.Tests;

/// <summary>
/// Preparations and counter-sale services, saved through the repository the screens' save uses
/// (the screens themselves are WPF), then read back as the till and the ticket read them.
/// </summary>
[Collection(CollectionVentes.Nom)]
public class PreparationsEtServicesTests(BaseDeVentes b)
{
    /// <summary>A lot of 10 boxes, a priced service and an open till session.</summary>
    private async Task<(int Lot, ServicePharmacieSet Service, int Session)> PrerequisAsync()
    {
        using var db = b.Fabrique();
        var produit = new ParapharmacieSet { Id = Guid.NewGuid(), NomCommercial = "Vaseline", Description = "", CodeBarre = "VA-" + Random.Shared.Next(1000000), Actif = true };
        var lot = new LigneEntreeSet { Entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise" }, DepotSet = new DepotSet { Designation = "Officine", Actif = true },
            ProduitId = produit.Id, Lot = "V1", Expiration = DateTime.Today.AddYears(1), Qte = 10, PrixVente = 100m, Net = 60m, CodeBarre = produit.CodeBarre, Observation = "" };
        // The service price of 150 is copied into each service line below as PrixUnitaire.
        var service = new ServicePharmacieSet { Nom = "Injection", Description = "", Prix = 150m };
        var session = new SessionSet { PosteSet = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "C1", IsCaisse = true }, DateOuverture = DateTime.Now };
        db.AddRange(produit, lot, service, session);
        await db.SaveChangesAsync();
        // The whole service entity is returned because the tests copy its Nom and Prix into their
        // lines.
        return (lot.Id, service, session.Id);
    }

    [Fact]
    public async Task Une_preparation_s_enregistre_avec_ses_lignes_et_ses_services_et_attend_la_caisse()
    {
        var (lot, service, session) = await PrerequisAsync();
        // The products come to 2 × 100 = 200 (TotalSortie). Adding the 150 service gives a net of
        // 350.
        var prep = new Preparation { SessionSetId = session, Date = DateTime.Now, Expiration = DateTime.Today.AddMonths(1), CodeBarre = "", Posologie = "Matin et soir", TotalSortie = 200m, TotalNet = 350m };
        prep.LigneSortieSets.Add(new LigneSortieSet { LigneEntreesId = lot, Lot = "V1", Qte = 2, PrixVente = 100m, TotalVente = 200m });
        // The service line keeps its own copy of the service's name and unit price.
        prep.LigneServices.Add(new LigneServicePreparationSet { ServicePharmacieSetId = service.Id, Nom = service.Nom, PrixUnitaire = service.Prix, Quantite = 1 });
        var depot = new Repository<Preparation>(b.Fabrique);

        await depot.AddAsync(prep);

        // The counter sale's list of preparations waiting to be cashed.
        var enAttente = await depot.GetOffsetPaginatedResultsAsync(p => !p.EstEncaissee, "", 0, 1,
            nameof(Preparation.LigneSortieSets), nameof(Preparation.LigneServices));
        // The preparation was saved without EstEncaissee, so it appears in the pending list.
        var lue = Assert.Single(enAttente, p => p.Id == prep.Id);
        Assert.Equal([(lot, 2m)], lue.LigneSortieSets.Select(l => (l.LigneEntreesId, l.Qte)));
        // The line total is quantity × unit price: 1 × 150 = 150.
        Assert.Equal(150m, Assert.Single(lue.LigneServices).Total);
        using var db = b.Fabrique();
        // Saving the preparation has already taken its 2 units out of the lot: 10 − 2 = 8.
        Assert.Equal(8m, (await db.Set<LigneEntreeSet>().SingleAsync(l => l.Id == lot)).QteStock);
    }

    [Fact]
    public async Task Un_service_ajoute_a_une_vente_au_comptoir_est_encaisse_avec_elle_et_figure_sur_son_ticket()
    {
        var (lot, service, session) = await PrerequisAsync();
        // The net total is 100 for the product plus 2 × 150 for the service, which is 400.
        var vente = new SortieVenteLibreSet { SessionSetId = session, Date = DateTime.Now, TotalSortie = 100m, TotalNet = 100m + 2 * service.Prix };
        (vente.Versement, vente.MontantTPE) = VenteLibreViewModel.DeriverEncaissement(true, vente.TotalNet, 0m, 0m);
        // The product line uses the lot returned by PrerequisAsync.
        vente.LigneSortieSets.Add(new LigneSortieLibreSet { LigneEntreesId = lot, Lot = "V1", Qte = 1, PrixVente = 100m, TotalVente = 100m });
        vente.LigneServices!.Add(new LigneServiceVenteLibreSet { ServicePharmacieSetId = service.Id, Nom = service.Nom, PrixUnitaire = service.Prix, Quantite = 2 });

        await new Repository<SortieVenteLibreSet>(b.Fabrique).AddAsync(vente);

        // The factory is typed as Func<DbContext> so that each target-typed new(f) below can build
        // the repository each constructor parameter asks for.
        Func<DbContext> f = b.Fabrique;
        var ticket = await new TicketCaisseService(new(f), new(f), new(f), new(f), new(f), new(f), new(f), new(f), new(f)).ConstruireVenteLibreAsync(vente.Id);
        // The service line shows its quantity as "2 ×" and its amount 300 = 2 × 150, formatted
        // with two decimals in the current culture.
        Assert.Contains(ticket!.Lignes, l => l.Qte == "2 ×" && l.Produit == "Injection" && l.Montant == $"{300m:0.00}");
        // The ticket's TOTAL matches the sale's net total of 400.
        Assert.Equal($"{400m:0.00}", ticket.Totaux.Single(t => t.Label == "TOTAL").Valeur);
        using var db = b.Fabrique();
        // With its first argument true, DeriverEncaissement set a payment equal to the whole 400,
        // and that amount was saved.
        Assert.Equal(400m, (await db.Set<SortieVenteLibreSet>().SingleAsync(s => s.Id == vente.Id)).Versement);
    }
}
