/*
 * Seeds an incoming online-shop order in each test, with one JSON line of quantity 2 at 600
 * matching the indicative 1200. The repository moves an order between statuses only when the
 * caller's expected current status matches, and only along allowed steps. A cancellation requires
 * a non-blank reason and writes a row to the boutique outbox. Once an order is cashed and linked
 * to a sale, it can be linked to no other sale and no longer cancelled.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Sorties.Ventes.CommandesEnLigne;
using Microsoft.EntityFrameworkCore;

namespace Sales.Tests;

/// <summary>Online-shop requests moved through their statuses and linked to the sale that cashes them.</summary>
[Collection(CollectionVentes.Nom)]
public class CommandesEnLigneTests(BaseDeVentes b)
{
    /// <summary>
    /// Built from the collection fixture's factory. Each test creates its own order, so tests
    /// sharing the repository do not affect each other.
    /// </summary>
    private readonly CommandeBoutiqueEnLigneRepository _repo = new(b.Fabrique);

    private async Task<Guid> RecevoirAsync()
    {
        var commande = new CommandeBoutiqueEntranteSet
        {
            Id = Guid.NewGuid(),
            Numero = "BC-LIV-" + Random.Shared.Next(100000),
            NomClient = "Client web",
            Telephone = "0550000000",
            MontantIndicatif = 1200m,
            LignesJson = "[{\"produitId\":\"" + Guid.NewGuid() + "\",\"libelleSnapshot\":\"Crème\",\"prixSnapshot\":600,\"qte\":2}]",
        };
        using var db = b.Fabrique();
        db.Add(commande);
        await db.SaveChangesAsync();
        return commande.Id;
    }

    [Fact]
    public async Task Une_demande_recue_est_confirmee_puis_listee_avec_ses_lignes()
    {
        var id = await RecevoirAsync();

        // NonIntegree is the status the caller expects to find, and Confirmee is the target.
        await _repo.ChangerStatutAsync(id, StatutCommandeBoutiqueLocal.NonIntegree, StatutCommandeBoutiqueLocal.Confirmee);

        // The order is picked out of the returned list by its Id.
        var lue = (await _repo.GetDemandesAsync(300)).Single(c => c.Id == id);
        Assert.Equal(StatutCommandeBoutiqueLocal.Confirmee, lue.StatutLocal);
        // The static parser reads the stored LignesJson back into one line of quantity 2.
        var ligne = Assert.Single(CommandeBoutiqueEnLigneRepository.DeserialiserLignes(lue.LignesJson));
        Assert.Equal(2, ligne.Qte);
    }

    [Fact]
    public async Task Un_statut_perime_ou_une_etape_sautee_est_refuse()
    {
        var id = await RecevoirAsync();

        // Another workstation already confirmed it: the screen's stale status is refused.
        await _repo.ChangerStatutAsync(id, StatutCommandeBoutiqueLocal.NonIntegree, StatutCommandeBoutiqueLocal.Confirmee);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _repo.ChangerStatutAsync(id, StatutCommandeBoutiqueLocal.NonIntegree, StatutCommandeBoutiqueLocal.Confirmee));
        // Shipping before preparing is not a transition.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _repo.ChangerStatutAsync(id, StatutCommandeBoutiqueLocal.Confirmee, StatutCommandeBoutiqueLocal.Expediee));
    }

    [Fact]
    public async Task L_annulation_exige_un_motif_et_part_vers_le_portail()
    {
        var id = await RecevoirAsync();

        // A blank reason is refused and the status is unchanged, so the next call still finds
        // NonIntegree.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _repo.ChangerStatutAsync(id, StatutCommandeBoutiqueLocal.NonIntegree, StatutCommandeBoutiqueLocal.Annulee, " "));
        await _repo.ChangerStatutAsync(id, StatutCommandeBoutiqueLocal.NonIntegree, StatutCommandeBoutiqueLocal.Annulee, "Rupture");

        using var db = b.Fabrique();
        // Exactly one outbox row exists for this order. It is of type Annulee and carries the
        // reason.
        var envoi = await db.Set<BoutiqueOutboxSet>().SingleAsync(o => o.CommandeId == id);
        Assert.Equal(TypeOperationBoutique.Annulee, envoi.TypeOperation);
        Assert.Contains("Rupture", envoi.PayloadJson);
    }

    [Fact]
    public async Task Une_demande_encaissee_ne_se_lie_pas_a_une_seconde_vente()
    {
        var id = await RecevoirAsync();

        // Links the order to sale 41 and sets it to Finalisee, the status the later cancellation
        // attempt starts from.
        await _repo.MarquerLivreeApresEncaissementAsync(id, 41);

        // A second link to sale 42 is refused, and so is cancelling from Finalisee.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _repo.MarquerLivreeApresEncaissementAsync(id, 42));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _repo.ChangerStatutAsync(id, StatutCommandeBoutiqueLocal.Finalisee, StatutCommandeBoutiqueLocal.Annulee, "trop tard"));
        using var db = b.Fabrique();
        // The stored sale link is still 41.
        Assert.Equal(41, (await db.Set<CommandeBoutiqueEntranteSet>().SingleAsync(c => c.Id == id)).SortieVenteLibreSetId);
    }
}
