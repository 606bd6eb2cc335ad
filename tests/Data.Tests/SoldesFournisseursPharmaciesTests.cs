/*
 * Saves a supplier's purchases, payment, credit note and financial discount, and a partner
 * pharmacy's exchanges, through the program's repositories. The totals and balances are then read
 * back as the database computed them. The discount goes through a subclass of its view model so
 * that the screen's own save path runs.
 */
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.Financials;
using DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs;
using DalvoNo.Modules.Fournisseurs.Prestataires.Pharmacies;
using DalvoNo.Modules.Stock.Avoirs;
using DalvoNo.Modules.Stock.RemisesFinancieres;
using Microsoft.EntityFrameworkCore;

namespace Data.Tests;

/// <summary>
/// SoldesFournisseursPharmaciesPartenaires: a supplier's credit note and
/// financial discount lower what it is owed, and a partner pharmacy's exchanges make its totals and
/// balance, saved through the repositories and steps the screens use.
/// </summary>
[Collection("base")]
public class SoldesFournisseursPharmaciesTests
{
    private static readonly Func<DbContext> Fabrique = () => new AppDbContext();

    public SoldesFournisseursPharmaciesTests(BaseDeTest _) { }

    /// <summary>The financial discount sheet; saving runs ValiderNouveau on its entity.</summary>
    private sealed class SaisieRemise(RemiseFinanciereRepository r) : RemiseFinanciereViewModel(r, null!)
    {
        public Task<EntreeFournisseurSet> EnregistrerAsync() => ValiderNouveau(Entity, null!);
    }

    [Fact]
    public async Task Un_avoir_et_une_remise_financiere_reduisent_la_dette_du_fournisseur()
    {
        var fournisseur = (await new FournisseursRepository(Fabrique).AddAsync(new FournisseurSet { Id = Guid.NewGuid(), Nom = "BIOPHARM", Actif = true })).Id;
        // The invoice for 1190 is what the supplier is owed before the 1000 payment.
        await new Repository<EntreeFournisseurSet>(Fabrique).AddAsync(new EntreeFournisseurSet { FournisseurId = fournisseur, Numero = "FA-54", DateEntree = DateTime.Today, TotalNetFacture = 1190m });
        await new PaiementsFournisseursRepository(Fabrique).AddAsync(new PaiementFournisseurSet { FournisseurId = fournisseur, ModePaiement = ModePaiement.Cash, DatePaiement = DateTime.Today, DateEncaissement = DateTime.Today, Montant = 1000m });

        // The credit note is saved empty, then its totals follow its lines (AvoirEntityVieModel).
        var avoirs = new AvoirRepository(Fabrique);
        // The credit note is first saved with no amounts, then updated to 160. The update is what
        // must lower the debt.
        var avoir = await avoirs.AddAsync(new EntreeAvoirSet { FournisseurId = fournisseur, Numero = "AV-54", DateEntree = DateTime.Today });
        avoir.TotalTtc = 160m;
        avoir.TotalNet = 160m;
        await avoirs.UpdateAsync(avoir);

        var remise = new SaisieRemise(new RemiseFinanciereRepository(Fabrique));
        remise.Entity = new EntreeFournisseurSet(); // as "Nouveau" does
        remise.Entity.FournisseurId = fournisseur;
        remise.Entity.Numero = "RF-54";
        remise.Entity.DateEntree = DateTime.Today;
        // A financial discount of 40.
        remise.Entity.TotalTtc = 40m; // the amount box
        await remise.EnregistrerAsync();

        using var db = new AppDbContext();
        var f = db.Fournisseurs.AsNoTracking().Single(x => x.Id == fournisseur);
        // Purchases are 1190 minus the 160 credit note minus the 40 discount, so 990. Payments are
        // 1000. The balance is 990 minus 1000, so minus 10.
        Assert.Equal((990m, 1000m, -10m), (f.TotalAchats, f.TotalPayements, f.Solde));
    }

    [Fact]
    public async Task Les_echanges_envoyes_et_recus_font_les_totaux_et_le_solde_de_la_pharmacie()
    {
        var pharmacie = await new PharmaciesPartenairesRepository(Fabrique).AddAsync(new PharmaciePartenaireSet { Nom = "Pharmacie du Centre", Actif = true, SoldeInitial = 50m });
        // With no exchanges yet, the balance is the opening 50.
        Assert.Equal(50m, Lire(pharmacie.Id).SoldeGlobal);

        await new Repository<SortieEchangeEnvoyeSet>(Fabrique).AddAsync(new SortieEchangeEnvoyeSet { PharmaciePartenaireSetId = pharmacie.Id, Date = DateTime.Now, TotalSortie = 300m, TotalNet = 300m });
        await new Repository<EntreesEchangeRecuSet>(Fabrique).AddAsync(new EntreesEchangeRecuSet { PharmaciePartenaireId = pharmacie.Id, DateEntree = DateTime.Today, TotalTtc = 700m, TotalNet = 700m });

        var p = Lire(pharmacie.Id);
        // Received 700 and sent 300 give a balance of 50 plus 700 minus 300, so 450.
        Assert.Equal((700m, 300m, 450m), (p.TotalEchangeRecus, p.TotalEchangeEnvoyes, p.SoldeGlobal));
    }

    /// <summary>
    /// Reread in a new context without tracking, so the totals come from the database.
    /// </summary>
    private static PharmaciePartenaireSet Lire(int id)
    {
        using var db = new AppDbContext();
        return db.Set<PharmaciePartenaireSet>().AsNoTracking().Single(p => p.Id == id);
    }
}
