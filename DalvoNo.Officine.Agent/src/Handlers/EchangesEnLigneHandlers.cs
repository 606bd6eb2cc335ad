/*
 * Four agent commands act on incoming transfers stored as EchangeEntrantSet rows. One asks
 * EchangeSynchroniseur for an immediate pass, one lists recent rows, and two accept or refuse a
 * single transfer. Accept and refuse each check a permission, then run the synchronizer call and a
 * fresh read of the row inside Idempotence, keyed by operation id, method name and employee. The
 * listing, accept and refuse commands ask GardePermission whether the caller may see totals. Each
 * returned row then goes through EchangeEnLigneMappage, which passes it to MasqueTotaux.SansTotaux
 * whenever that check is false.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Echanges;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Réveille le synchroniseur des échanges en ligne : demande une passe
/// immédiate.
/// </summary>
public class EchangesEnLigneReveilHandler : IAgentHandler
{
    private readonly EchangeSynchroniseur _synchroniseur;

    public EchangesEnLigneReveilHandler(EchangeSynchroniseur synchroniseur)
    {
        _synchroniseur = synchroniseur;
    }

    public string Methode => "echangesEnLigne.reveil";

    /// <summary>
    /// Returns an already completed task holding "ok" right after the request; it does not wait for
    /// the pass to run.
    /// </summary>
    public Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        _synchroniseur.DemanderPasseImmediate();
        return Task.FromResult<object?>("ok");
    }
}

public class EchangesEnLigneEntrantsListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public EchangesEnLigneEntrantsListHandler(Func<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public string Methode => "echangesEnLigne.entrants";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // Totals visibility is decided once for the caller and then applied to every row in the
        // list.
        var voitTotaux = await GardePermission.VoitTotauxEntreesAsync(
            _dbFactory, requete.EmployeId, ct);
        await using var db = _dbFactory();
        // Newest received first, capped at 200 rows; older rows are not returned and there is no
        // paging.
        var lignes = await db.Set<EchangeEntrantSet>()
            .AsNoTracking()
            .OrderByDescending(e => e.RecuLe)
            .Take(200)
            .ToListAsync(ct);
        return lignes.Select(e => EchangeEnLigneMappage.VersDto(e, voitTotaux)).ToList();
    }
}

/// <summary>
/// Visa explicite du pharmacien sur un transfert entrant : applique
/// immédiatement le transfert via
/// <see cref="EchangeSynchroniseur.AccepterMaintenantAsync"/>.
/// <para>
/// Garde-double (<see cref="GardePermission"/>), exécution idempotente.
/// </para>
/// </summary>
public class EchangeEnLigneAccepterHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly EchangeSynchroniseur _synchroniseur;
    private readonly Idempotence _idempotence;

    public EchangeEnLigneAccepterHandler(Func<AppDbContext> dbFactory, EchangeSynchroniseur synchroniseur, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _synchroniseur = synchroniseur;
        _idempotence = idempotence;
    }

    public string Methode => "echangeEnLigne.accepter";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = System.Text.Json.JsonSerializer.Deserialize<AccepterTransfertRequest>(
                          requete.PayloadJson ?? "", WireJson.Options)
                      ?? throw new ArgumentException("Charge utile absente pour echangeEnLigne.accepter.");

        // Accept needs the Create action on Echanges, while refuse needs Update. Both checks run
        // on every call, before the idempotent block, so a replayed operation id still goes
        // through them.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "Echanges", "Create", ct);
        var voitTotaux = await GardePermission.VoitTotauxEntreesAsync(_dbFactory, requete.EmployeId, ct);
        // Idempotent : un double-clic rejoue la même opération, sans second
        // passage.
        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId, async () =>
        {
            // The employee ambience is scoped to the synchronizer call only; the using block ends
            // before the row is re-read.
            using (AmbianceEmploye.Definir((int?)requete.EmployeId))
            {
                // L'opérateur du visa (employé connu) est transmis au
                // synchroniseur.
                await _synchroniseur.AccepterMaintenantAsync(demande.TransfertId, operateurId: requete.EmployeId is > 0 ? (int)requete.EmployeId.Value : null, ct: ct);
            }

            // A new context reads the row after acceptance, so the DTO reflects what the
            // synchronizer wrote. FirstAsync throws if the row is absent, whereas refuse returns
            // null in that case.
            await using var db = _dbFactory();
            var ligne = await db.Set<EchangeEntrantSet>()
                .AsNoTracking()
                .FirstAsync(e => e.Id == demande.TransfertId, ct);
            return EchangeEnLigneMappage.VersDto(ligne, voitTotaux);
        }, ct);
    }
}

public class EchangeEnLigneRefuserHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly EchangeSynchroniseur _synchroniseur;
    private readonly Idempotence _idempotence;

    public EchangeEnLigneRefuserHandler(Func<AppDbContext> dbFactory, EchangeSynchroniseur synchroniseur, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _synchroniseur = synchroniseur;
        _idempotence = idempotence;
    }

    public string Methode => "echangeEnLigne.refuser";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = System.Text.Json.JsonSerializer.Deserialize<RefuserTransfertRequest>(
                          requete.PayloadJson ?? "", WireJson.Options)
                      ?? throw new ArgumentException("Charge utile absente pour echangeEnLigne.refuser.");
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "Echanges", "Update", ct);
        var voitTotaux = await GardePermission.VoitTotauxEntreesAsync(_dbFactory, requete.EmployeId, ct);
        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId, async () =>
        {
            // The refusal reason from the payload is passed through unchanged to the synchronizer.
            await _synchroniseur.RefuserMaintenantAsync(demande.TransfertId, demande.Motif, ct);

            await using var db = _dbFactory();
            var ligne = await db.Set<EchangeEntrantSet>()
                .AsNoTracking()
                .FirstOrDefaultAsync(e => e.Id == demande.TransfertId, ct);
            // A missing row yields a null result rather than an error.
            return ligne is null ? null : EchangeEnLigneMappage.VersDto(ligne, voitTotaux);
        }, ct);
    }
}

internal static class EchangeEnLigneMappage
{
    /// <summary>
    /// When the caller may see totals, the full DTO is returned; otherwise the same DTO is passed
    /// to MasqueTotaux.SansTotaux.
    /// </summary>
    public static EchangeEntrantDto VersDto(EchangeEntrantSet e, bool voitTotaux)
        => voitTotaux ? VersDto(e) : MasqueTotaux.SansTotaux(VersDto(e));

    /// <summary>
    /// Null sender name and reference become empty strings, and the status is sent as its enum
    /// name. Null LignesJson is parsed as an empty array, and a stored JSON null also ends up as an
    /// empty list.
    /// </summary>
    private static EchangeEntrantDto VersDto(EchangeEntrantSet e) => new(
        e.Id,
        e.ExpediteurPharmacieId,
        e.ExpediteurNom ?? "",
        e.Reference ?? "",
        e.DateDocument,
        e.TotalNet,
        e.NbLignes,
        e.StatutLocal.ToString(),
        e.RecuLe,
        System.Text.Json.JsonSerializer.Deserialize<List<EchangeLigneTransfertDto>>(
            e.LignesJson ?? "[]", WireJson.Options) ?? []);
}
