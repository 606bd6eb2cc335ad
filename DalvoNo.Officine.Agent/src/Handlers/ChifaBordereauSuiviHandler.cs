using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.CHIFA.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Handler <c>chifaBordereau.suivi</c> : interroge le suivi en direct CNAS d'un
/// bordereau depuis le PC officine. Retourne l'état temps-réel d'un bordereau — ou
/// <c>null</c> si le bordereau est introuvable ; le portail garde alors l'état enregistré.
/// </summary>
public class ChifaBordereauSuiviHandler : IAgentHandler
{
    private readonly ChifaDbFactory _chifaDb;

    public ChifaBordereauSuiviHandler(ChifaDbFactory chifaDb) => _chifaDb = chifaDb;

    public string Methode => "chifaBordereau.suivi";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A missing payload becomes an empty string, which fails deserialisation with a
        // JsonException; only a literal JSON null reaches the ArgumentException.
        var req = JsonSerializer.Deserialize<ChifaBordereauDetailRequest>(
                      requete.PayloadJson ?? "", WireJson.Options)
                  ?? throw new ArgumentException("Charge utile absente pour chifaBordereau.suivi.");

        string? numBord;
        // This context is disposed before the CNAS call, so no connection stays open while the
        // service runs; the service opens its own through the factory.
        using (var db = _chifaDb.Creer())
        {
            numBord = await db.Set<Bordereau>().AsNoTracking()
                .Where(x => x.IdBord == req.IdBord)
                .Select(x => x.NumBord)
                .FirstOrDefaultAsync(ct);
        }

        // An unknown IdBord and a batch with a blank NumBord both return null, so the portal keeps
        // its recorded state.
        if (string.IsNullOrWhiteSpace(numBord))
            return null;

        // The service gets a factory rather than a context, so it can create and dispose contexts
        // on its own schedule.
        var suivi = await new ChifaBordereauSuiviService(() => _chifaDb.Creer()).GetEtatAsync(numBord, ct);
        return new ChifaBordereauSuiviDto(suivi.Success, suivi.Etat, suivi.Montant,
            suivi.DatePaiement, suivi.Message);
    }
}
