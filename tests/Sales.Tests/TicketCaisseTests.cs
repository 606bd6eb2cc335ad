/*
 * Rebuilds the till ticket of a saved counter sale from the database with
 * TicketCaisseService.ConstruireVenteLibreAsync. The sale is saved in one graph with a client, a
 * product line, a service line, a preparation line and a payment split between card and cash, next
 * to the pharmacy's details. The test checks the header, the client line, one ticket line for each
 * kind of sale line, and the payment totals.
 */
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Printing;
using Microsoft.EntityFrameworkCore;

namespace Sales.Tests;

/// <summary>Printing: the till ticket of a saved counter sale, rebuilt from the database.</summary>
[Collection(CollectionVentes.Nom)]
public class TicketCaisseTests(BaseDeVentes b)
{
    [Fact]
    public async Task Le_ticket_reprend_lignes_services_preparations_et_paiement_de_la_vente()
    {
        int venteId;
        using (var db = b.Fabrique())
        {
            // A single Guid serves as the product's Id, the post's serial number and the base of
            // the barcode.
            var id = Guid.NewGuid();
            var session = new SessionSet { PosteSet = new PosteSet { NumeroSerie = id.ToString("N"), NomPC = "PC", NomCaisse = "C1", IsCaisse = true }, DateOuverture = DateTime.Now };
            var lot = new LigneEntreeSet { Entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise" }, DepotSet = new DepotSet { Designation = "Officine", Actif = true },
                ProduitId = id, Lot = "L1", Expiration = DateTime.Today.AddYears(1), Qte = 10, PrixVente = 150m, CodeBarre = "CR-" + id.ToString("N")[..8], Observation = "" };
            // The total 550 is 300 for the product + 50 for the service + 200 for the preparation.
            // The 400 paid includes 100 by card.
            var vente = new SortieVenteLibreSet { SessionSet = session, Date = DateTime.Now, TotalSortie = 550m, TotalNet = 550m, Versement = 400m, MontantTPE = 100m,
                ClientSet = new ClientSet { Nom = "BENALI", Prenom = "Karim", Actif = true } };
            // The line points to the lot object, not an Id, so the lot is saved as part of the
            // same graph.
            vente.LigneSortieSets.Add(new LigneSortieLibreSet { LigneEntreesSet = lot, Lot = "L1", Qte = 2, PrixVente = 150m, TotalVente = 300m });
            // The service line and the preparation line point to the sale through navigations, so
            // one SaveChangesAsync stores the whole graph.
            db.AddRange(new ParapharmacieSet { Id = id, NomCommercial = "Crème", Description = "", CodeBarre = lot.CodeBarre, Actif = true },
                new OfficineSet { NomOfficine = "Pharmacie du Centre", Adresse = "1 rue Didouche" },
                new LigneServiceVenteLibreSet { SortieVenteLibre = vente, ServicePharmacie = new ServicePharmacieSet { Nom = "Tension", Description = "", Prix = 50m }, Nom = "Prise de tension", PrixUnitaire = 50m },
                new LignePreparationVenteSet { SortieVenteLibre = vente, Montant = 200m, Preparation = new Preparation { SessionSet = session, Date = DateTime.Now, CodeBarre = "PR-1", Expiration = DateTime.Today.AddMonths(1) } });
            await db.SaveChangesAsync();
            // The Id is read after the save, which is when it is generated.
            venteId = vente.Id;
        }
        var f = b.Fabrique;
        var service = new TicketCaisseService(new Repository<OfficineSet>(f), new Repository<ClientSet>(f), new Repository<SortieVenteChifaSet>(f),
            new Repository<LigneSortieChifaSet>(f), new Repository<ProduitsManquantsSet>(f), new Repository<SortieVenteLibreSet>(f),
            new Repository<LigneSortieLibreSet>(f), new Repository<LigneServiceVenteLibreSet>(f), new Repository<LignePreparationVenteSet>(f));

        // The result can be null, and the test asserts it is not.
        var ticket = (await service.ConstruireVenteLibreAsync(venteId))!;

        Assert.Equal(("Pharmacie du Centre", "1 rue Didouche"), (ticket.NomOfficine, ticket.Adresse));
        // The client line is built as "Nom : " followed by the last name and then the first name.
        Assert.Equal(["Nom : BENALI Karim"], ticket.InfosClient);
        Assert.Equal(["2 × Crème 300.00", "1 × Prise de tension 50.00", "1 × Préparation PR-1 200.00"],
            ticket.Lignes.Select(l => $"{l.Qte} {l.Produit} {l.Montant}"));
        // Cash is the amount paid minus the card: 400 − 100 = 300. The remainder on credit is the
        // total minus the amount paid: 550 − 400 = 150.
        Assert.Equal(["TOTAL 550.00", "Carte (TPE) 100.00", "Espèces 300.00", "Versé 400.00", "Reste (crédit) 150.00"],
            ticket.Totaux.Select(t => $"{t.Label} {t.Valeur}"));
    }
}
