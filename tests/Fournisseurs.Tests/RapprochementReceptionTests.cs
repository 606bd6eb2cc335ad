/*
 * Links supplier receipts to orders through RapprochementRepository and checks each order's status
 * afterwards. Bon builds two orders, both saved as drafts, and one is then marked sent. Each order
 * is linked to its own receipt, and the sent one is linked a second time to the other receipt.
 * Both must end as received, whichever status they started from and after the repeated link.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes.Rapprochement;

namespace Fournisseurs.Tests;

public class RapprochementReceptionTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    /// <summary>Un bon enregistré comme « Valider les bons » l'enregistre (brouillon), puis envoyé depuis
    /// le journal, passe à Reçue quand sa réception lui est liée (« Lier ») ; une commande déjà reçue ne change pas.</summary>
    [Fact]
    public async Task Un_bon_brouillon_ou_envoye_passe_a_recue_quand_sa_reception_est_liee()
    {
        var fournisseur = await Donnees.FournisseurAsync(db, "HYDRAPHARM");
        var (entreeBrouillon, lotBrouillon) = await Donnees.AchatAsync(db, fournisseur.Id, 1800m);
        // Two separate receipts from the same supplier, each with its own new product.
        var (entreeEnvoyee, lotEnvoye) = await Donnees.AchatAsync(db, fournisseur.Id, 1800m);
        var repo = new CommandeRepository(db.Fabrique);
        // As CentraleCommandesViewModel.ValiderCommandeAsync builds each order of its groups.
        var brouillon = Bon(fournisseur.Id, lotBrouillon.ProduitId);
        var envoyee = Bon(fournisseur.Id, lotEnvoye.ProduitId);
        await repo.CreateCommandesAsync([brouillon, envoyee]);
        await repo.SetCommandeStatutAsync(envoyee.Id, CommandeStatut.Envoyee); // the journal's « Envoyer »

        // Takes the Contexte method group as its context factory.
        var rapprochement = new RapprochementRepository(db.Contexte);
        await rapprochement.LierAsync(brouillon.Id, entreeBrouillon.Id, null);
        await rapprochement.LierAsync(envoyee.Id, entreeEnvoyee.Id, null);
        await rapprochement.LierAsync(envoyee.Id, entreeBrouillon.Id, null); // a second receipt: already received

        await using var verif = db.Contexte();
        Assert.Equal([CommandeStatut.Recue, CommandeStatut.Recue],
            [await Statut(verif, brouillon.Id), await Statut(verif, envoyee.Id)]);
    }

    /// <summary>
    /// Reads only the status of one order; SingleAsync throws if the id is missing.
    /// </summary>
    private static Task<CommandeStatut> Statut(AppDbContext ctx, Guid id)
        => ctx.Commandes.Where(c => c.Id == id).Select(c => c.Statut).SingleAsync();

    /// <summary>
    /// Builds one draft order with a single line of 10 units at 180, so TotalMontant is 10 × 180 =
    /// 1800.
    /// </summary>
    private static CommandeSet Bon(Guid fournisseurId, Guid produitId)
    {
        var commande = new CommandeSet
        {
            Id = Guid.NewGuid(), FournisseurId = fournisseurId, Date = DateTime.Now, Statut = CommandeStatut.Brouillon,
            Observation = string.Empty, TotalLignes = 1, TotalQte = 10m, TotalMontant = 1800m
        };
        commande.Lignes.Add(new LigneCommandeSet
        {
            Id = Guid.NewGuid(), CommandeId = commande.Id, ProduitId = produitId, QteSuggere = 10m, QteCommandee = 10m,
            PrixAchat = 180m, PrixEstime = true, Disponibilite = DisponibiliteFournisseur.DISPONIBLE,
            TypeBonus = TypeBonus.Ristourne, FacteurRemisePiece = 1m
        });
        return commande;
    }
}
