/*
 * Sets up the client orders journal. The base gets the repository, `Id` as key, and a search over
 * `CommandeClientSet` that uses the repository's own DbContext factory. Each order is projected
 * into an entry with readable product, client, creator and last-editor names, and listed with the
 * largest `Id` first. Three status commands and a delete command act on the selected entry. Only
 * delete is tied to a permission pair.
 */
using Prism.Commands;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;

namespace DalvoNo.Modules.Clients.Commandes;

public partial class CommandeClientJournalViewModel
{
    public CommandeClientJournalViewModel(Repository<CommandeClientSet> repository, CommandeRepository commandeRepository)
        : base(repository, c => c.Id,
            searchViewModel: new SearchViewModel<CommandeClientSet>(repository.DbContextFactory, new CommandeClientSetFixedCriterionDefinitionFactory()))
    {
        _commandeRepository = commandeRepository;

        // Une ligne projetée par commande, la plus récente en tête.
        CurrentProjector = c => new CommandeClientJournalEntry
        {
            Id = c.Id,
            ProduitId = c.ProduitId,
            NomProduit = c.Produit != null ? c.Produit.NomCommercial : null,
            ClientSetId = c.ClientSetId,
            NomClient = c.Client != null ? c.Client.Nom + " " + c.Client.Prenom : c.NomClient,
            Telephone = c.Telephone,
            Qte = c.Qte,
            DateDemande = c.DateDemande,
            Commentaire = c.Commentaire,
            CreeParAffichage = c.CreatedByEmploye != null ? c.CreatedByEmploye.Nom + " " + c.CreatedByEmploye.Prenom : "Admin",
            CreatedAt = c.CreatedAt,
            ModifieParAffichage = c.LastModifiedByEmploye != null ? c.LastModifiedByEmploye.Nom + " " + c.LastModifiedByEmploye.Prenom : "Admin",
            LastModifiedAt = c.LastModifiedAt,
            Statut = c.Statut,
        };
        // Sorting is by `Id` descending, so an order with Id 120 appears above Id 119.
        RefreshOrder = "Id DESC";

        DisplayEntity = new DelegateCommand<CommandeClientJournalEntry>(ExecuteDisplayEntity);
        SecondaryCommands =
        [
            new AppCommand<CommandeClientJournalEntry>(ExecuteSetStatutEnCours) { Caption = "Commandé" },
            new AppCommand<CommandeClientJournalEntry>(ExecuteSetStatutLivre) { Caption = "Livré" },
            new AppCommand<CommandeClientJournalEntry>(ExecuteSetStatutAnnule) { Caption = "Annulé" },
            new AppCommand<CommandeClientJournalEntry>(ExecuteDeleteEntityAsync)
            { Caption = "Supprimer", Resource = "CommandesClientsJournal", Action = "Delete" },
        ];
    }
}
