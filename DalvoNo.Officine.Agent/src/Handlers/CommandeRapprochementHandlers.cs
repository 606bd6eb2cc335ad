/*
 * Serves the agent methods that reconcile a supplier order with its received entries: reading the
 * reconciliation state, listing candidate entries, linking or unlinking an entry, and carrying an
 * unpassed bonus forward. Each handler reads its payload through Rapprochements.Lire, checks the
 * caller with GardePermission, then calls a new RapprochementRepository inside TraduireAsync. The
 * write handlers run that work through Idempotence.ExecuterUneFoisAsync, keyed on OperationId,
 * method name and employee id. The read, link and unlink responses lose their amounts through
 * MasqueTotaux.SansTotaux when VoitTotauxEntreesAsync returns false.
 */
using DalvoNo.Modules.Fournisseurs.CentraleCommandes.Rapprochement;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Méthodes agent du rapprochement commande. Lecture ; action ; idempotence par OperationId
/// pour les écritures. Le bonus reporté selon la matrice ; les totaux commande
/// et facture selon la garde Prix des entrées.
/// </summary>
internal static class Rapprochements {
    /// <summary>
    /// A payload of the literal JSON null deserializes to null and reaches the ArgumentException.
    /// An absent or empty payload becomes "", which System.Text.Json rejects with a JsonException
    /// before that check.
    /// </summary>
    public static T Lire<T>(AgentRequest requete) {
        return System.Text.Json.JsonSerializer.Deserialize<T>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException($"Charge utile absente pour {requete.Method}.");
    }

    /// <summary>Traduit l'exception métier du rapprochement vers le code d'erreur agent.</summary>
    public static async Task<T> TraduireAsync<T>(Func<Task<T>> action) {
        // Only RapprochementException is converted, keeping its Code and Message. Any other
        // exception, including the ArgumentOutOfRangeException from VersMobile, passes through
        // unchanged.
        try { return await action(); } catch (RapprochementException e) { throw new ErreurMetierException(e.Code, e.Message); }
    }

    /// <summary>
    /// Builds the full DTO with amounts. The status goes through CommandesListHandler.Mapper,
    /// linked entries use the entry overload, and each line's discrepancies are converted to the
    /// mobile enum. The counts and the order and invoice amounts are copied from Resultat.
    /// </summary>
    public static RapprochementCommandeDto VersDto(RapportRapprochement r) => new(
        r.CommandeId, CommandesListHandler.Mapper(r.Statut),
        r.EntreesLiees.Select(VersDto).ToList(),
        r.Resultat.Lignes.Select(l => new LigneRapprochementDto(
            l.ProduitId, l.Produit, l.QteCommandee, l.QteFacturee, l.QteRecue, l.UgAttendue, l.UgRecue,
            l.PrixCommande, l.PrixFacture, l.RistourneAttendue, l.RistourneRecue,
            l.Ecarts.Select(VersMobile).ToList())).ToList(),
        r.Resultat.NbEcarts, r.Resultat.NbLignesLivrees, r.Resultat.NbLignesCommandees,
        r.Resultat.MontantCommande, r.Resultat.MontantFacture);

    /// <summary>
    /// Variante garde Prix : sans la garde Prix, les montants de l'état de rapprochement
    /// sont retirés. Le rapprochement de la quantité, lui, reste servi tel quel.
    /// </summary>
    public static RapprochementCommandeDto VersDto(RapportRapprochement r, bool voitTotaux) {
        // The complete DTO is always built first. Masking happens afterwards, so only the output
        // depends on voitTotaux, not the loading.
        var dto = VersDto(r);
        return voitTotaux ? dto : MasqueTotaux.SansTotaux(dto);
    }

    public static EntreeRapprochableDto VersDto(EntreeRapprochable e) => new(
        e.EntreeId, e.Numero, e.DateEntree, e.TotalNet, e.NbLignes, e.Liee, e.NbAutresCommandes);

    /// <summary>
    /// Maps each known discrepancy one to one. A value outside these eight cases throws instead of
    /// being dropped silently.
    /// </summary>
    private static EcartRapprochementMobile VersMobile(EcartRapprochement e) => e switch {
        EcartRapprochement.NonLivre => EcartRapprochementMobile.NonLivre,
        EcartRapprochement.Manquant => EcartRapprochementMobile.Manquant,
        EcartRapprochement.Excedent => EcartRapprochementMobile.Excedent,
        EcartRapprochement.HorsCommande => EcartRapprochementMobile.HorsCommande,
        EcartRapprochement.PrixPlusEleve => EcartRapprochementMobile.PrixPlusEleve,
        EcartRapprochement.PrixPlusBas => EcartRapprochementMobile.PrixPlusBas,
        EcartRapprochement.UgManquante => EcartRapprochementMobile.UgManquante,
        EcartRapprochement.RemiseManquante => EcartRapprochementMobile.RemiseManquante,
        _ => throw new ArgumentOutOfRangeException(nameof(e), e, null)
    };
}

/// <summary>
/// Read-only method. Unlike the write handlers, it has no ExigerAsync action check, only the totals
/// visibility test.
/// </summary>
public class CommandeRapprochementHandler : IAgentHandler {
    private readonly Func<DalvoNo.Models.AppDbContext> _dbFactory;
    public CommandeRapprochementHandler(Func<DalvoNo.Models.AppDbContext> dbFactory) => _dbFactory = dbFactory;
    public string Methode => "commande.rapprochement";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct) {
        var demande = Rapprochements.Lire<CommandeRapprochementRequest>(requete);
        // The permission lookup runs before and outside TraduireAsync, so its failures are not
        // converted to ErreurMetierException.
        bool voitTotaux = await GardePermission.VoitTotauxEntreesAsync(_dbFactory, requete.EmployeId, ct);
        return await Rapprochements.TraduireAsync(async () => Rapprochements.VersDto(
            await new RapprochementRepository(_dbFactory).ChargerAsync(demande.CommandeId, null, ct), voitTotaux));
    }
}

public class CommandeEntreesCandidatesHandler : IAgentHandler {
    private readonly Func<DalvoNo.Models.AppDbContext> _dbFactory;
    public CommandeEntreesCandidatesHandler(Func<DalvoNo.Models.AppDbContext> dbFactory) => _dbFactory = dbFactory;
    public string Methode => "commande.entrees.candidates";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct) {
        // Reuses the reconciliation request type, because only CommandeId is needed to list
        // candidates.
        var demande = Rapprochements.Lire<CommandeRapprochementRequest>(requete);
        bool voitTotaux = await GardePermission.VoitTotauxEntreesAsync(_dbFactory, requete.EmployeId, ct);
        // Les totaux des entrees ne sont servis qu'a qui voit les Prix. Les entrees
        // candidates partent sans leurs totaux sinon.
        return await Rapprochements.TraduireAsync(async () => (await new RapprochementRepository(_dbFactory)
                .EntreesCandidatesAsync(demande.CommandeId, ct))
            .Select(e => voitTotaux ? Rapprochements.VersDto(e) : MasqueTotaux.SansTotaux(Rapprochements.VersDto(e)))
            .ToList());
    }
}

/// <summary>
/// Links an entry to an order and returns the reloaded reconciliation.
/// </summary>
public class CommandeEntreeLierHandler : IAgentHandler {
    private readonly Func<DalvoNo.Models.AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;
    public CommandeEntreeLierHandler(Func<DalvoNo.Models.AppDbContext> dbFactory, Idempotence idempotence)
        => (_dbFactory, _idempotence) = (dbFactory, idempotence);
    public string Methode => "commande.entree.lier";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct) {
        var demande = Rapprochements.Lire<CommandeEntreeLienRequest>(requete);
        // « Poser les documents sur la commande » — l'action INTERFACE « Recevoir ».
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "CommandesJournal", "Recevoir", ct);
        // Visibility is evaluated before entering the idempotent block. The repository work inside
        // it uses the value captured here.
        bool voitTotaux = await GardePermission.VoitTotauxEntreesAsync(_dbFactory, requete.EmployeId, ct);
        // The link and reload go through Idempotence rather than calling LierAsync directly, so a
        // retry with the same OperationId is handled by that service.
        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId, () =>
            Rapprochements.TraduireAsync(async () => {
                var repo = new RapprochementRepository(_dbFactory);
                // The employee id is passed to LierAsync along with the order and entry ids.
                await repo.LierAsync(demande.CommandeId, demande.EntreeId, (int?)requete.EmployeId, ct);
                // Reloading after the write lets the caller see the state that now includes or
                // excludes the entry, with its updated totals. The same repository instance is
                // used for both calls.
                return Rapprochements.VersDto(await repo.ChargerAsync(demande.CommandeId, null, ct), voitTotaux);
            }), ct);
    }
}

/// <summary>
/// Mirror of the link handler. It needs the same Recevoir permission and returns the reloaded
/// reconciliation.
/// </summary>
public class CommandeEntreeDelierHandler : IAgentHandler {
    private readonly Func<DalvoNo.Models.AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;
    public CommandeEntreeDelierHandler(Func<DalvoNo.Models.AppDbContext> dbFactory, Idempotence idempotence)
        => (_dbFactory, _idempotence) = (dbFactory, idempotence);
    public string Methode => "commande.entree.delier";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct) {
        var demande = Rapprochements.Lire<CommandeEntreeLienRequest>(requete);
        // « Poser les documents sur la commande » — l'action INTERFACE « Recevoir ».
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "CommandesJournal", "Recevoir", ct);
        bool voitTotaux = await GardePermission.VoitTotauxEntreesAsync(_dbFactory, requete.EmployeId, ct);
        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId, () =>
            Rapprochements.TraduireAsync(async () => {
                var repo = new RapprochementRepository(_dbFactory);
                // Unlike LierAsync, DelierAsync receives no employee id.
                await repo.DelierAsync(demande.CommandeId, demande.EntreeId, ct);
                return Rapprochements.VersDto(await repo.ChargerAsync(demande.CommandeId, null, ct), voitTotaux);
            }), ct);
    }
}

/// <summary>
/// Reporte le bonus non répercuté d'une commande sur la prochaine entrée. ÉCRITURE soumise à la
/// matrice des permissions. Idempotence par OperationId.
/// </summary>
public class CommandeReporterBonusHandler : IAgentHandler {
    private readonly Func<DalvoNo.Models.AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;
    public CommandeReporterBonusHandler(Func<DalvoNo.Models.AppDbContext> dbFactory, Idempotence idempotence)
        => (_dbFactory, _idempotence) = (dbFactory, idempotence);
    public string Methode => "commande.bonus.reporter";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct) {
        // Only CommandeId is read from the payload; no entry is named, and the repository chooses
        // where the bonus goes.
        var demande = Rapprochements.Lire<CommandeRapprochementRequest>(requete);
        // « Reporter un bonus » : l'action « Update » du journal des entrées fournisseur.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "EntreeFournisseurJournal", "Update", ct);
        // No totals visibility check here: the result carries only line counts and refusals, never
        // amounts.
        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId, () =>
            Rapprochements.TraduireAsync(async () => {
                // The scope from AmbianceEmploye.Definir stays open until the lambda returns, so
                // it covers the whole ReporterBonusAsync call. It is disposed before the result
                // leaves the idempotent block.
                using var _ = AmbianceEmploye.Definir((int?)requete.EmployeId);
                var resultat = await new RapprochementRepository(_dbFactory)
                    .ReporterBonusAsync(demande.CommandeId, ct);
                // Copies the three outcome fields as they are, including Refus.
                return new ReportBonusResultatDto(
                    resultat.LignesModifiees, resultat.LignesDejaRemisees, resultat.Refus);
            }), ct);
    }
}
