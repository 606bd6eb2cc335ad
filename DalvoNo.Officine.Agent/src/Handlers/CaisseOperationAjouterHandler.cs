using System.Text.Json;
using Microsoft.Extensions.Logging;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Handler <c>caisse.operationAjouter</c> — crée un paiement ou un décaissement MAN sur une session de caisse dans
/// le <see cref="AppDbContext"/> local. MAN = espèces pures : <c>MontantTPE = 0</c>. Réutilise l'enum
/// <see cref="TypeOperationCaisse"/> existante (Entree=0 / Sortie=1). Vérifie que le montant est
/// strictement positif et lève une <see cref="ErreurMetierException"/> si la session est clôturée.
/// </summary>
public class CaisseOperationAjouterHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly NotificationsOfficineService _notifications;
    private readonly ILogger<CaisseOperationAjouterHandler> _logger;

    public CaisseOperationAjouterHandler(
        Func<AppDbContext> dbFactory,
        NotificationsOfficineService notifications,
        ILogger<CaisseOperationAjouterHandler> logger)
    {
        _dbFactory = dbFactory;
        _notifications = notifications;
        _logger = logger;
    }

    public string Methode => "caisse.operationAjouter";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // An empty or "null" payload deserializes to null and is rejected here before any
        // permission or database access.
        var payload = JsonSerializer.Deserialize<OperationCaisseRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour caisse.operationAjouter.");

        // Contrôle d'habilitation au niveau donnée : ouvrir le tiroir-caisse exige la permission dédiée.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId,
            "JournalVentes", "OuvrirTiroir", ct);

        // Zero and negative amounts are both refused; the direction comes from Sens, never from
        // the sign.
        if (payload.Montant <= 0m)
            throw new ArgumentException("Le montant doit être strictement positif.");

        // UserSet du Métier : le même id — Id (long) côté agent vers int? côté Métier.
        using var amb = AmbianceEmploye.Definir(requete.EmployeId.HasValue ? (int)requete.EmployeId.Value : null);

        var isPaiement = payload.Sens == SensOperationCaisse.Paiement;

        // Any Sens other than Paiement becomes a withdrawal recorded under the expenses reason.
        var entite = new OperationCaisseSet
        {
            SessionSetId = payload.SessionSetId,
            TypeOperationCaisse = isPaiement
                ? TypeOperationCaisse.Entree
                : TypeOperationCaisse.Sortie,
            MotifOperationCaisse = isPaiement
                ? MotifOperationCaisse.PaiementDuCarnet
                : MotifOperationCaisse.Depenses,
            Montant = payload.Montant,
            MontantTPE = 0m,                                         // MAN = espèces pures
            Observation = string.IsNullOrWhiteSpace(payload.Observation) ? null : payload.Observation.Trim()
        };

        // Session cible : ne doit pas être clôturée (contrat métier canonique).
        try
        {
            // The context is disposed before notification and drawer handling, so those steps
            // never reuse it.
            using (var db = _dbFactory())
            {
                await db.AddAsync(entite, ct);
                await db.SaveChangesAsync(ct);
            }
        }
        catch (Exception ex) when (SessionCloseeGuard.EstRefusSessionCloturee(ex, out var m))
        {
            throw new ErreurMetierException("caisse_cloturee", m);
        }

        // Notification métier : on n'alimente que si l'écriture réussit.
        NotifierRegles.PourOperationCaisseAsync(_notifications, entite);

        // Tiroir-caisse : on ne l'actionne que si la session est portée par ce poste.
        bool tiroirOuvert = await OuvrirTiroirSiCEstLeNotreAsync(payload.SessionSetId, ct);

        return new OperationCaisseResultatDto(entite.Id, tiroirOuvert);
    }

    /// <summary>
    /// Actionne le tiroir-caisse seulement si la session est portée par ce poste ;
    /// sinon n'actionne rien (retour <c>false</c>). Un échec est journalisé, jamais propagé : l'opération de
    /// caisse a déjà abouti.
    /// </summary>
    private async Task<bool> OuvrirTiroirSiCEstLeNotreAsync(int sessionId, CancellationToken ct)
    {
        try
        {
            var posteSession = await TiroirCaisse.PosteDeLaSessionAsync(_dbFactory, sessionId, ct);
            var monPoste = await TiroirCaisse.MonPosteIdAsync(_dbFactory, ct);
            // A missing station on either side counts as a mismatch, so the drawer stays shut.
            if (posteSession is null || monPoste is null || posteSession != monPoste)
                return false;

            return TiroirCaisse.Actionner(_logger);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Tiroir-caisse : ouverture après opération impossible.");
            return false;
        }
    }
}
