using DalvoNo.Modules.Stock.EntreesFournisseurs.Import;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using DalvoNo.Models;
using System.Text.Json;

namespace DalvoNo.Officine.Agent.Handlers
{
    /// <summary>
    /// Recherche des produits dans le catalogue local, sur le poste — la ressource dont le saisissant manque
    /// quand une ligne de la facture n'est pas reconnue. Permission : <c>EntreeFournisseurJournal.ImporterFacture</c> —
    /// la même porte que toute la chaîne d'import.
    /// </summary>
    public class FactureProduitsHandler : IAgentHandler
    {
        private readonly Func<AppDbContext> _dbFactory;

        public FactureProduitsHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

        public string Methode => "facture.produits";

        public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
        {
            await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId,
                "EntreeFournisseurJournal", "ImporterFacture", ct);

            // Missing text or limit is passed through; the limit defaults to 30 results.
            FactureProduitsRequest? demande = JsonSerializer.Deserialize<FactureProduitsRequest>(requete.PayloadJson ?? "{}", WireJson.Options);
            // This passes false where the invoice handlers pass true, so the search may cover a
            // different product set than the one used for matching.
            var produits = await CatalogueImport.ProduitsAsync(_dbFactory, false);
            return new FactureProduitsDto(ImportFactureMobile.Rechercher(produits, demande?.Texte, demande?.Max ?? 30));
        }
    }
}
