/*
 * Answers two mobile requests by method name. "produit.survol" reads a product id and runs the
 * equivalents query and the top-consumers query at the same time through one CommandeRepository.
 * It then merges both results into a single ProduitSurvolDto. "recherche.schema" looks up a
 * resource in RechercheRegistry and returns the search schema built by RechercheAvancee, or an
 * empty field list when the resource is not registered.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers
{
    /// <summary>Aperçu d'un produit pour le mobile : équivalents et grands consommateurs,
    /// chargés en parallèle et renvoyés en une seule réponse.</summary>
    public class ProduitSurvolHandler : IAgentHandler
    {
        private readonly Func<AppDbContext> _dbFactory;

        public ProduitSurvolHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

        public string Methode => "produit.survol";

        public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
        {
            // A null payload is passed as "", which JsonSerializer rejects with a JsonException
            // before the null check is reached. The ArgumentException only fires for the literal
            // payload "null".
            var demande = JsonSerializer.Deserialize<ProduitSurvolRequest>(requete.PayloadJson ?? "", WireJson.Options)
                          ?? throw new ArgumentException("Charge utile absente pour produit.survol.");
            var repo = new CommandeRepository(() => _dbFactory());
            // Both queries are started before either is awaited, so they run concurrently. WhenAll
            // waits for both, which means reading Result afterwards does not block.
            var tacheApercu = repo.GetEquivalentsProduitAsync(demande.ProduitId, ct);
            var tacheClients = repo.GetGrandsConsommateursProduitAsync(demande.ProduitId, ct);
            await Task.WhenAll(tacheApercu, tacheClients);
            var apercu = tacheApercu.Result;
            // For an unknown product the consumers result is dropped even though it was already
            // awaited.
            if (apercu is null) return null; // produit inconnu
            return new ProduitSurvolDto(
                apercu.ProduitId, apercu.NomProduit, apercu.DciLabel,
                apercu.EquivalentsKind, apercu.PrincepsLabel,
                apercu.QteStockDci, apercu.RotationDciMensuelle,
                apercu.NbEquivalents, apercu.NbEquivalentsEnStock, apercu.NbEquivalentsMasques,
                (apercu.Equivalents ?? new List<EquivalentEntry>()).Select(e => new EquivalentDto(
                    e.ProduitId, e.NomProduit, e.Fabricant, e.QteStock,
                    e.RotationMensuelle, e.QteACommander, e.TypeLabel)).ToList(),
                tacheClients.Result.Select(c => new GrandConsommateurDto(
                    c.Client, c.DerniereQte, c.DerniereFois, c.QteTotale)).ToList());
        }
    }

    /// <summary>Retourne le schéma de recherche avancée (champs disponibles) d'une ressource
    /// du registre côté Agent ; schéma vide si la ressource est inconnue.</summary>
    public class RechercheSchemaHandler : IAgentHandler
    {
        public string Methode => "recherche.schema";

        public Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
        {
            // A blank payload is replaced by "null", which deserializes to null. That falls back
            // to a request with an empty resource name, so no exception is thrown here.
            var demande = JsonSerializer.Deserialize<SchemaRechercheRequest>(string.IsNullOrWhiteSpace(requete.PayloadJson) ? "null" : requete.PayloadJson, WireJson.Options)
                          ?? new SchemaRechercheRequest("");
            if (!DalvoNo.Officine.Agent.Recherche.RechercheRegistry.TryGet(demande.Ressource, out var entree))
                return Task.FromResult<object?>(new SchemaRecherche(demande.Ressource ?? "", Array.Empty<ChampRecherche>()));
            return Task.FromResult<object?>(
                DalvoNo.Officine.Agent.Recherche.RechercheAvancee.ConstruireSchema(demande.Ressource, entree.TypeRacine, entree.Definitions()));
        }
    }
}
