/*
 * Saves one counter sale of 100, of which 40 was paid by card, and checks that the daily report's
 * till lines count it once. Session and sale go through SessionRepository and Repository rather
 * than straight into a context. TotauxCaisseAsync then reads the single period that
 * PeriodesRapport.Dues returns.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Sorties.Ventes.VenteLibre;
using DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;
using DalvoNo.Officine.Agent.Services;

namespace OfficineAgent.Tests;

/// <summary>The periodic report's till lines (RapportPeriodiqueService) over a sale paid partly by card.</summary>
public class RapportCaisseCarteTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _db;

    public RapportCaisseCarteTests(PgDatabase db) => _db = db;

    [Fact]
    public async Task Le_rapport_periodique_compte_une_vente_payee_en_partie_par_carte_une_seule_fois()
    {
        var jour = new DateTime(2026, 3, 10);
        var poste = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "Caisse", DescriptionCaisse = "", IsCaisse = true };
        var session = await new SessionRepository(_db.Fabrique).AddAsync(new SessionSet { PosteSet = poste, DateOuverture = jour.AddHours(8) });
        LigneEntreeSet lot;
        await using (var ctx = _db.Contexte())
        {
            // Reuses a depot already in the shared database, otherwise creates a principal one.
            var depot = await ctx.Set<DepotSet>().FirstOrDefaultAsync() ?? new DepotSet { Designation = "Officine", Actif = true, IsPrincipale = true };
            var produit = new ProduitSet { Id = Guid.NewGuid(), NomCommercial = "DOLIPRANE 1G", Description = "", CodeBarre = Guid.NewGuid().ToString("N")[..13], Actif = true };
            lot = new LigneEntreeSet
            {
                Entree = new EntreeRegularisationSet { DateEntree = jour, Motif = "Reprise" }, DepotSet = depot, ProduitId = produit.Id,
                Lot = "L1", Expiration = jour.AddYears(1), Qte = 10m, PrixVente = 100m, Net = 60m, CodeBarre = produit.CodeBarre, Observation = "",
            };
            ctx.AddRange(produit, lot);
            await ctx.SaveChangesAsync();
        }
        // A counter sale of 100, of which 40 paid by card: the database books one receipt of 100 (TPE 40).
        var vente = new SortieVenteLibreSet { SessionSetId = session.Id, Date = jour.AddHours(9), TotalSortie = 100m, TotalNet = 100m };
        (vente.Versement, vente.MontantTPE) = VenteLibreViewModel.DeriverEncaissement(true, vente.TotalNet, 0m, 40m);
        vente.LigneSortieSets.Add(new LigneSortieLibreSet { LigneEntreesId = lot.Id, Lot = lot.Lot, Qte = 1m, PrixVente = 100m, TotalVente = 100m, Origine = "" });
        await new Repository<SortieVenteLibreSet>(_db.Fabrique).AddAsync(vente);

        // Asked on the evening after the sale, Dues must return exactly one daily period; Single
        // throws otherwise.
        var periode = PeriodesRapport.Dues(PeriodiciteRapport.Quotidien, jour.AddDays(1).AddHours(21), 20, null).Single();
        await using var db = _db.Contexte();
        var ventes = (await RapportPeriodiqueService.TotauxCaisseAsync(db, periode, CancellationToken.None)).Single();

        // Total 100 with one sale and zero credit sales: the card share adds neither money nor a
        // credit sale.
        Assert.Equal((nameof(MotifOperationCaisse.VenteLibre), 100m, 1, 0), (ventes.Libelle, ventes.Total, ventes.Nombre, ventes.NombreCredit));
    }
}
