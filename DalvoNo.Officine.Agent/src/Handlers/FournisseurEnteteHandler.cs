/*
 * Returns a supplier's header to the mobile Boutique after checking the Read right on
 * CentraleCommandes. The repository supplies the order pseudo, bonus percentage and price survey
 * date, and its fourth value is discarded.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// <c>commande.fournisseurEntete</c> (Boutique mobile) — lecture de l'en-tête
/// d'un fournisseur : pseudo, bonus déclaré et date du relevé de prix.
/// </summary>
public class FournisseurEnteteHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public FournisseurEnteteHandler(Func<AppDbContext> dbFactory)
        => _dbFactory = dbFactory;

    public string Methode => "commande.fournisseurEntete";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = System.Text.Json.JsonSerializer.Deserialize<FournisseurEnteteRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour commande.fournisseurEntete.");
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "CentraleCommandes", "Read", ct);

        // The repository gets a lambda over _dbFactory to create its own contexts.
        var (pseudoCommande, bonusPct, relevePrixAt, _) =
            await new CommandeRepository(() => _dbFactory()).GetFournisseurEnteteAsync(demande.FournisseurId);

        // A missing price survey date is sent as DateTime.MinValue rather than null.
        return new FournisseurEnteteDto(
            demande.FournisseurId,
            pseudoCommande,
            bonusPct,
            relevePrixAt ?? DateTime.MinValue);
    }
}
