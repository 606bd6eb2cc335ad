/*
 * Finds the stock lots behind a scanned barcode for a sale return, answering the agent method
 * "stock.retourParCodeBarre". It parses the payload, checks the permission, then passes a
 * barcode-equality filter to RetoursVente.LotsAsync.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Handlers;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers
{
    /// <summary>
    /// Lecture seule : retrouve les lots derriere un code-barres pour un retour vente,
    /// sans modifier la base.
    /// </summary>
    public class StockRetourParCodeBarreHandler : IAgentHandler
    {
        private readonly Func<AppDbContext> _dbFactory;

        public StockRetourParCodeBarreHandler(Func<AppDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        public string Methode => "stock.retourParCodeBarre";

        public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
        {
            // A null payload becomes "", and JsonSerializer rejects an empty string with a
            // JsonException. The literal "null" deserializes to null and triggers the
            // ArgumentException.
            var req = JsonSerializer.Deserialize<StockRechercheRequest>(requete.PayloadJson ?? "", WireJson.Options)
                      ?? throw new ArgumentException("Charge utile absente pour stock.retourParCodeBarre.");

            // The payload is parsed before this check, so a malformed payload fails first.
            await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "JournalVentes", "Create", ct);

            // A null barcode becomes "", and trimming lets " 123 " match lots coded "123".
            var code = (req.CodeBarre ?? "").Trim();

            using var db = _dbFactory();
            return await RetoursVente.LotsAsync(db, l => l.CodeBarre == code, ct);
        }
    }
}
