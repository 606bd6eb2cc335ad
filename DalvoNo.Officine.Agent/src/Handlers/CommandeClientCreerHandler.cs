/*
 * Creates a customer order from the mobile app. It checks the JournalVentes Create right, then
 * requires a product id and a positive quantity. It looks up the product's commercial name and
 * inserts a CommandeClientSet with status Demandee. Finally it notifies the pharmacist with the
 * saved order and that name, and returns the new order id.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// commandeClient.creer : crée une commande client (produit non en stock) depuis
/// l'application mobile. Autorise <c>JournalVentes.Create</c>, valide, persiste
/// puis notifie le pharmacien.
/// </summary>
public class CommandeClientCreerHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public CommandeClientCreerHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "commandeClient.creer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var req = System.Text.Json.JsonSerializer.Deserialize<CommandeClientRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour commandeClient.creer.");
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "JournalVentes", "Create", ct);
        // Validation runs after the permission check, so an unauthorized caller gets the
        // permission error first.
        if (req.ProduitId == Guid.Empty || req.Qte <= 0)
            throw new ArgumentException("Produit et quantité (> 0) obligatoires.");

        using var db = _dbFactory();
        // A missing product or a null NomCommercial both yield null here and raise
        // produit_introuvable.
        var nomProduit = await db.Set<ProduitSet>().AsNoTracking()
            .Where(p => p.Id == req.ProduitId).Select(p => p.NomCommercial).FirstOrDefaultAsync(ct)
            ?? throw new ErreurMetierException("produit_introuvable", "Ce produit n'existe plus au catalogue.");

        // Optional text fields go through Blank; CreatedBy is set only for a positive EmployeId,
        // so null or 0 stores null.
        var commande = new CommandeClientSet
        {
            ProduitId = req.ProduitId,
            Qte = req.Qte,
            ClientSetId = req.ClientId,
            NomClient = Blank(req.NomClient),
            Telephone = Blank(req.Telephone),
            Commentaire = Blank(req.Commentaire),
            DateDemande = DateTime.Now,
            Statut = StatutCommandeClient.Demandee,
            CreatedAt = DateTime.Now,
            CreatedBy = requete.EmployeId is > 0 ? (int)requete.EmployeId.Value : null
        };
        await db.AddAsync(commande, ct);
        await db.SaveChangesAsync(ct);

        // The notification runs after SaveChangesAsync, so commande.Id is assigned; if it throws,
        // the order stays saved but the handler ends with that exception.
        await new PharmacistNotifier(null).NotifyCommandeClientAsync(commande, nomProduit);
        return new CommandeClientCreeeDto(commande.Id);
    }

    /// <summary>
    /// Whitespace-only or null becomes null, otherwise trimmed: "  Dupont " gives "Dupont".
    /// </summary>
    internal static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
