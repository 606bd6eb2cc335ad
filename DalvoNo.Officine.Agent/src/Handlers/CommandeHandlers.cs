/*
 * Serves four agent methods on supplier orders: listing, detail, draft creation and transmission
 * to the Transmise status. Every handler opens database contexts through the injected factory and
 * works through a CommandeRepository that receives a lambda over that factory. Creation and
 * transmission run in a fixed order: payload checks, then the permission guard, then Idempotence
 * keyed by OperationId, method name and employee id, which finally invokes the private worker.
 * Both workers set the ambient employee before saving. The detail and transmit handlers reuse the
 * list handler's Mapper, so all three return the same mobile status values.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// commandes.list : historique des commandes (brouillons + transmises), filtré par
/// fournisseur / statut / période.
/// </summary>
public class CommandesListHandler : IAgentHandler
{
    /// <summary>
    /// Holds a factory rather than a context, so each request and each repository call gets a
    /// fresh, short-lived context.
    /// </summary>
    private readonly Func<AppDbContext> _dbFactory;
    public CommandesListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "commandes.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A null or empty payload, or the JSON literal null, yields a filter whose four criteria
        // are all null; these nulls are passed to the repository unchanged.
        var filtre = !string.IsNullOrEmpty(requete.PayloadJson)
            ? JsonSerializer.Deserialize<CommandesListRequest>(requete.PayloadJson, WireJson.Options)
              ?? new CommandesListRequest(null, null, null, null)
            : new CommandesListRequest(null, null, null, null);

        var repo = new CommandeRepository(() => _dbFactory());
        // Du is widened to 00:00 and Au to TimeOnly.MaxValue, so both days are covered in full;
        // with Du equal to Au, the range runs from 00:00 to 23:59:59.9999999 of that single day.
        var entrees = await repo.GetCommandesAsync(
            filtre.FournisseurId,
            filtre.Statut is { } s ? CentraleMappage.VersStatutPoste(s) : null,
            filtre.Du?.ToDateTime(TimeOnly.MinValue),
            filtre.Au?.ToDateTime(TimeOnly.MaxValue),
            ct);

        return entrees.Select(c => new CommandeDto(
            c.Id, c.Date, c.FournisseurId, c.FournisseurNom,
            Mapper(c.Statut), c.TotalLignes, c.TotalQte, c.TotalMontant, c.Observation, c.Employe)).ToList();
    }

    /// <summary>
    /// Any status value not listed here falls back to Brouillon instead of throwing, so an
    /// unexpected stored status still produces a valid DTO.
    /// </summary>
    internal static StatutCommandeMobile Mapper(CommandeStatut s) => s switch
    {
        CommandeStatut.Brouillon => StatutCommandeMobile.Brouillon,
        CommandeStatut.Transmise => StatutCommandeMobile.Transmise,
        CommandeStatut.Validee => StatutCommandeMobile.Validee,
        CommandeStatut.Annulee => StatutCommandeMobile.Annulee,
        _ => StatutCommandeMobile.Brouillon
    };
}

/// <summary>commande.detail : en-tête + lignes portées par la commande.</summary>
public class CommandeDetailHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    public CommandeDetailHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "commande.detail";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // The payload must be a bare JSON string holding the Guid; a missing payload becomes "",
        // which System.Text.Json rejects with a JsonException.
        var commandeId = JsonSerializer.Deserialize<Guid>(requete.PayloadJson ?? "", WireJson.Options);
        var repo = new CommandeRepository(() => _dbFactory());

        // Loads the unfiltered order list and finds the id in memory; if no entry matches, the
        // caller gets the business error commande_introuvable.
        var entete = (await repo.GetCommandesAsync(null, null, null, null, ct))
                     .FirstOrDefault(c => c.Id == commandeId)
                     ?? throw new ErreurMetierException("commande_introuvable", "Cette commande n'existe plus.");

        var lignes = await repo.GetCommandeLignesAsync(commandeId, ct);

        var dto = new CommandeDto(entete.Id, entete.Date, entete.FournisseurId, entete.FournisseurNom,
            CommandesListHandler.Mapper(entete.Statut), entete.TotalLignes, entete.TotalQte,
            entete.TotalMontant, entete.Observation, entete.Employe);

        // The bonus is mapped from both its type and its value, and the expiration keeps only its
        // date part.
        var detailLignes = lignes.Select(l => new LigneCommandeDto(
            l.NomProduit, l.QteCommandee, l.PrixAchat, l.MontantLigne, CentraleMappage.VersBonus(l.TypeBonus, l.ValeurBonus),
            l.ValeurBonus, CentraleMappage.VersDispoMobile(l.Disponibilite),
            l.Expiration is null ? null : DateOnly.FromDateTime(l.Expiration.Value))).ToList();

        return new CommandeDetailDto(dto, detailLignes);
    }
}

/// <summary>
/// commande.creer : crée une commande brouillon (non transmise — la transmission passe
/// par commande.transmettre, idempotente séparément). Les totaux sont calculés côté serveur.
///
/// Audit/traçabilité : l'employé de la requête est posé en AsyncLocal, de sorte que le SaveChanges
/// isolé (nouveau DbContext côté dbFactory) de CreateCommandeAsync porte Emp_Id.
/// La garde de profil Create est assurée en amont par ExigerAsync().
/// </summary>
public class CommandeCreerHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;

    public CommandeCreerHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "commande.creer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A JSON null payload gives ArgumentException, while an empty payload fails earlier inside
        // the deserializer.
        var demande = JsonSerializer.Deserialize<CreerCommandeRequest>(requete.PayloadJson ?? "", WireJson.Options)
                      ?? throw new ArgumentException("Charge utile absente pour commande.creer.");
        // Only an empty list is rejected here, before the permission check; a list whose
        // quantities are all zero passes and is rejected later in CreerAsync.
        if (demande.Lignes.Count == 0)
            throw new ArgumentException("Commande sans ligne.");
        // Garde de profil : droit Create requis, vérifié avant l'idempotence.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "CentraleCommandes",
            "Create", ct, true);
        // The employee id is narrowed from long to int for the idempotence key, and the work runs
        // only through the delegate handed to ExecuterUneFoisAsync.
        return await _idempotence.ExecuterUneFoisAsync(
            requete.OperationId, Methode, requete.EmployeId is { } emp ? (int)emp : null,
            () => CreerAsync(demande, requete.EmployeId, ct), ct);
    }

    private async Task<CommandeDto> CreerAsync(CreerCommandeRequest demande, long? employeId, CancellationToken ct)
    {
        // AsyncLocal : garantit que le save isolé de CreateCommandeAsync pose Emp_Id dans l'audit.
        using var ambiance = AmbianceEmploye.Definir(employeId is { } e ? (int)e : null);
        // Filtre les lignes à zéro ; les totaux de la commande sont recalculés ici.
        var lignes = demande.Lignes.Where(l => l.Qte > 0).Select(l => new LigneCommandeSet
        {
            Id = Guid.NewGuid(),
            ProduitId = l.ProduitId,
            QteCommandee = l.Qte,
            QteSuggere = l.Qte,
            PrixAchat = l.PrixAchat,
            TypeBonus = CentraleMappage.VersBonusPoste(l.TypeBonus),
            ValeurBonus = l.ValeurBonus,
            Disponibilite = CentraleMappage.VersDispoPoste(l.Disponibilite),
            Expiration = l.Expiration?.ToDateTime(TimeOnly.MinValue)
        }).ToList();
        // Reached when every line had Qte of zero or less, for example two lines with Qte 0 and
        // -1.
        if (lignes.Count == 0)
            throw new ArgumentException("Toutes les lignes sont à zéro.");

        // Totals are computed from the kept lines only: lines of 2 × 3.50 and 1 × 10 give
        // TotalLignes 2, TotalQte 3 and TotalMontant 17. Date is the agent's local time.
        var commande = new CommandeSet
        {
            Id = Guid.NewGuid(),
            FournisseurId = demande.FournisseurId,
            Date = DateTime.Now,
            Statut = CommandeStatut.Brouillon,
            Observation = demande.Observation ?? "",
            TotalLignes = lignes.Count,
            TotalQte = lignes.Sum(l => l.QteCommandee),
            TotalMontant = lignes.Sum(l => l.QteCommandee * l.PrixAchat)
        };
        // Attaching the lines through the navigation collection lets CreateCommandeAsync persist
        // the header and its lines together.
        foreach (var l in lignes) commande.Lignes.Add(l);

        var repo = new CommandeRepository(() => _dbFactory());
        await repo.CreateCommandeAsync(commande);

        // Read after the save with a separate context; the name only goes into the response.
        var nomFournisseur = await LireNomFournisseurAsync(demande.FournisseurId, ct);

        // The returned DTO always carries Brouillon and a null Employe, unlike the list and detail
        // handlers, which read Employe from the repository.
        return new CommandeDto(commande.Id, commande.Date, commande.FournisseurId, nomFournisseur,
            StatutCommandeMobile.Brouillon, commande.TotalLignes, commande.TotalQte,
            commande.TotalMontant, commande.Observation, null);
    }

    private async Task<string?> LireNomFournisseurAsync(Guid fournisseurId, CancellationToken ct)
    {
        // Opens a dedicated context that is disposed once the name is read; an unknown supplier
        // yields "Fournisseur".
        using var db = _dbFactory();
        return await db.Set<FournisseurSet>().AsNoTracking()
            .Where(f => f.Id == fournisseurId)
            .Select(f => f.Nom)
            .FirstOrDefaultAsync(ct) ?? "Fournisseur";
    }
}

/// <summary>
/// commande.transmettre : change le statut d'une commande brouillon vers
/// Transmise. Idempotente séparément (un rejeu retourne le résultat en cache).
/// </summary>
public class CommandeTransmettreHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;

    public CommandeTransmettreHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "commande.transmettre";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = JsonSerializer.Deserialize<TransmettreCommandeRequest>(requete.PayloadJson ?? "", WireJson.Options)
                      ?? throw new ArgumentException("Charge utile absente pour commande.transmettre.");
        // Transmission is checked against module CommandesJournal and right Envoyer, not the
        // CentraleCommandes Create right used for creation.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId,
            "CommandesJournal", "Envoyer", ct, true);
        return await _idempotence.ExecuterUneFoisAsync(
            requete.OperationId, Methode, requete.EmployeId is { } emp ? (int)emp : null,
            () => TransmettreAsync(demande.CommandeId, requete.EmployeId, ct), ct);
    }

    private async Task<CommandeDto> TransmettreAsync(Guid commandeId, long? employeId, CancellationToken ct)
    {
        // AsyncLocal : garantit que le save de SetCommandeStatutAsync pose Emp_Id dans l'audit.
        using var ambiance = AmbianceEmploye.Definir(employeId is { } e ? (int)e : null);

        using var db = _dbFactory();
        // Projecting to a nullable status lets a missing order come back as null instead of the
        // enum's default value, which would look like a real status.
        var statut = await db.Set<CommandeSet>().AsNoTracking()
            .Where(c => c.Id == commandeId).Select(c => (CommandeStatut?)c.Statut).FirstOrDefaultAsync(ct);
        if (statut is null)
            throw new ErreurMetierException("commande_introuvable", "Cette commande n'existe plus.");
        // Any order that is no longer a draft is refused, and the error message includes its
        // current status.
        if (statut != CommandeStatut.Brouillon)
            throw new ErreurMetierException("commande_deja_traitee",
                $"Cette commande n'est plus un brouillon (état : {statut}).");

        var repo = new CommandeRepository(() => _dbFactory());
        // The status is changed only after the draft check has passed, inside the ambient employee
        // scope.
        await repo.SetCommandeStatutAsync(commandeId, CommandeStatut.Transmise);

        // renvoie la commande telle que le portail l'attend (à jour)
        var entry = (await repo.GetCommandesAsync(null, null, null, null, ct)).First(c => c.Id == commandeId);
        return new CommandeDto(entry.Id, entry.Date, entry.FournisseurId, entry.FournisseurNom,
            CommandesListHandler.Mapper(entry.Statut), entry.TotalLignes, entry.TotalQte,
            entry.TotalMontant, entry.Observation, entry.Employe);
    }
}
