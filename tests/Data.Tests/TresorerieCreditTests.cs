/*
 * Reads the treasury KPIs before and after a credit sale and a cash withdrawal in a session with a
 * 1000 float. It compares the differences, because other tests share the database and their
 * operations fall in the same day. The sale and the withdrawal go through the program's
 * repositories, so the cash operations come from the program's own save path.
 */
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Statistiques.Tresorerie;
using DalvoNo.Modules.Sorties.Ventes.VenteLibre;
using DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;
using Microsoft.EntityFrameworkCore;

namespace Data.Tests;

/// <summary>
/// The treasury dashboard's figures (TresorerieRepository, also read by the agent's
/// stats.tresorerie) over cash operations booked by the program's repositories and triggers.
/// </summary>
[Collection("base")]
public class TresorerieCreditTests
{
    private static readonly Func<DbContext> Fabrique = () => new AppDbContext();

    public TresorerieCreditTests(BaseDeTest _) { }

    [Fact]
    public async Task Une_vente_a_credit_est_du_credit_accorde_et_seul_le_retrait_est_un_decaissement()
    {
        var poste = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "Caisse 1", DescriptionCaisse = "", IsCaisse = true };
        // The till's serial number is unique, and the float is 1000.
        var session = await new SessionRepository(Fabrique).AddAsync(new SessionSet { PosteSet = poste, DateOuverture = DateTime.Now, FondCaisse = 1000m });
        var client = await new Repository<ClientSet>(Fabrique).AddAsync(new ClientSet { Nom = "BENALI", Prenom = "Amine" });
        LigneEntreeSet lot;
        using (var db = new AppDbContext())
        {
            // The first existing depot is reused, or a new one is saved with the lot.
            var depot = await db.Set<DepotSet>().FirstOrDefaultAsync() ?? new DepotSet { Designation = "Officine", Actif = true, IsPrincipale = true };
            var produit = new ProduitSet { Id = Guid.NewGuid(), NomCommercial = "SPASFON", Description = "", CodeBarre = Guid.NewGuid().ToString("N")[..13], Actif = true };
            lot = new LigneEntreeSet
            {
                Entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise" }, DepotSet = depot, ProduitId = produit.Id,
                Lot = "L1", Expiration = DateTime.Today.AddYears(1), Qte = 10m, PrixVente = 100m, Net = 60m, CodeBarre = produit.CodeBarre, Observation = "",
            };
            db.AddRange(produit, lot);
            await db.SaveChangesAsync();
        }
        var repo = new TresorerieRepository(() => new AppDbContext());
        // The window runs from midnight today to midnight tomorrow, and the same window is used
        // again after the operations.
        var avant = await repo.GetKpisAsync(DateTime.Today, DateTime.Today.AddDays(1));

        // A sale of 400 on the client's account, nothing paid; then 150 taken out of the drawer.
        var vente = new SortieVenteLibreSet { SessionSetId = session.Id, ClientSetId = client.Id, Date = DateTime.Now, TotalSortie = 400m, TotalNet = 400m };
        (vente.Versement, vente.MontantTPE) = VenteLibreViewModel.DeriverEncaissement(false, vente.TotalNet, 0m, 0m);
        vente.LigneSortieSets.Add(new LigneSortieLibreSet { LigneEntreesId = lot.Id, Lot = lot.Lot, Qte = 4m, PrixVente = 100m, TotalVente = 400m, Origine = "" });
        await new Repository<SortieVenteLibreSet>(Fabrique).AddAsync(vente);
        // A withdrawal of 150 from the drawer.
        await new Repository<OperationCaisseSet>(Fabrique).AddAsync(new OperationCaisseSet
        {
            SessionSetId = session.Id, TypeOperationCaisse = TypeOperationCaisse.Sortie, MotifOperationCaisse = MotifOperationCaisse.RetraitCaisse, Montant = 150m,
        });

        var apres = await repo.GetKpisAsync(DateTime.Today, DateTime.Today.AddDays(1));
        // Only the withdrawal adds to disbursements, by 150. The credit sale adds its 400 to
        // credit granted and nothing to disbursements.
        Assert.Equal((150m, 400m), (apres.Decaissements - avant.Decaissements, apres.CreditAccorde - avant.CreditAccorde));
    }
}
