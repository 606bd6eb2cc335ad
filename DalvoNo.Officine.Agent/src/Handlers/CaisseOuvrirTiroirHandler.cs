namespace DalvoNo.Officine.Agent.Handlers;

using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using System.Text.Json;

/// <summary><c>caisse.ouvrirTiroir</c> (décision « Ouvrir le tiroir-caisse ») : l'impulsion physique passe
/// par <see cref="TiroirCaisse"/>. Le tiroir doit être celui du poste de la session — sinon on
/// refuse, plutôt que d'ouvrir un tiroir qui n'est pas celui de cette caisse.</summary>
public class CaisseOuvrirTiroirHandler : IAgentHandler
{
    private readonly Func<AppDbContext> dbFactory;
    private readonly Idempotence idempotence;
    private readonly ILogger<CaisseOuvrirTiroirHandler> logger;

    public CaisseOuvrirTiroirHandler(
        Func<AppDbContext> dbFactory,
        Idempotence idempotence,
        ILogger<CaisseOuvrirTiroirHandler> logger)
    {
        this.dbFactory = dbFactory;
        this.idempotence = idempotence;
        this.logger = logger;
    }

    /// <summary>Nom de la méthode JSON-RPC exposée.</summary>
    public string Methode => "caisse.ouvrirTiroir";

    /// <summary>Décode la charge utile, vérifie le droit, applique l'<c>Idempotence</c> et exécute l'ouverture.</summary>
    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A missing payload is passed as "", which the serializer rejects on its own. Only a
        // literal JSON null reaches the ArgumentException.
        var demande = JsonSerializer.Deserialize<OuvrirTiroirRequest>(requete.PayloadJson ?? "", WireJson.Options)
                      ?? throw new ArgumentException("Charge utile absente pour caisse.ouvrirTiroir.");

        // Rights are checked before the idempotence step, so replaying a known OperationId cannot
        // skip the permission check.
        await GardePermission.ExigerAsync(this.dbFactory, requete.EmployeId, "JournalVentes", "OuvrirTiroir", ct);

        // The whole opening, from the record to the pulse, is keyed on OperationId, method and
        // employee. A phone retry is meant to run it only once, not ring the drawer twice.
        return await this.idempotence.ExecuterUneFoisAsync<OuvrirTiroirResultatDto>(
            requete.OperationId, this.Methode, (int?)requete.EmployeId,
            () => { return this.OuvrirAsync(demande, requete.EmployeId, ct); }, ct);
    }

    private async Task<OuvrirTiroirResultatDto> OuvrirAsync(OuvrirTiroirRequest demande, long? employeId, CancellationToken ct)
    {
        // Le journal note qui a ouvert, comme un geste de l'utilisateur — pas l'identité du poste.
        using var ambiance = AmbianceEmploye.Definir((int?)employeId);

        // Null covers both a session that no longer exists and a session with no post. Both give
        // the same error.
        var posteSession = await TiroirCaisse.PosteDeLaSessionAsync(this.dbFactory, demande.SessionSetId, ct)
                           ?? throw new ErreurMetierException(
                               "session_caisse_absente",
                               "Cette caisse n'existe plus — rechargez la liste.");

        // Le tiroir s'ouvre au poste de sa session : si cette agence le sert d'un autre poste, on ne
        // l'ouvre pas — ça ferait sonner le tiroir d'une autre caisse que celle que l'employé consulte.
        if (await TiroirCaisse.MonPosteIdAsync(this.dbFactory, ct) != posteSession)
        {
            // This is also reached when this machine has no known post (null) and the session does
            // have one. An agent with no identity never opens a drawer.
            throw new ErreurMetierException(
                "tiroir_autre_poste",
                "Le tiroir de cette caisse est branché sur un autre poste — il s'ouvre depuis celui-là.");
        }

        // Vide normalisé : `vente.exigerMotifOuvertureTiroir` contrôle « pas de motif », pas un blanc.
        string? motif = string.IsNullOrWhiteSpace(demande.Motif) ? null : demande.Motif.Trim();

        // This test runs after normalising, so a whitespace-only reason counts as no reason.
        if (ParametresCache.Current.ExigerMotifOuvertureTiroir && motif == null)
        {
            throw new ErreurMetierException("motif_requis", "Cette officine exige un motif pour ouvrir le tiroir hors vente.");
        }

        // The opening is saved before the pulse. If no port accepts, the record stays and the
        // result reports false.
        using (var db = this.dbFactory())
        {
            await db.AddAsync(new OuvertureTiroirCaisseSet { SessionSetId = demande.SessionSetId, Motif = motif }, ct);
            await db.SaveChangesAsync(ct);
        }

        // The bool from the pulse goes back to the phone, so a failed opening is visible without
        // reading the log.
        return new OuvrirTiroirResultatDto(TiroirCaisse.Actionner(this.logger));
    }
}
