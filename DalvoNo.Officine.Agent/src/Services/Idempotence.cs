using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Rend une opération d'écriture <b>rejouable sans dommage</b> : un appel déjà
/// exécuté retourne le résultat mémorisé, sans rejouer — un rappel ne produit pas
/// deux écritures.
/// </summary>
public class Idempotence
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly ILogger<Idempotence> _logger;

    /// <summary>
    /// Une porte par identifiant en cours : sérialise les exécutions concurrentes de la
    /// même opération (compteur d'occupation, nettoyé quand plus personne n'attend).
    /// </summary>
    private readonly Dictionary<string, Porte> _portes = new();

    public Idempotence(Func<AppDbContext> dbFactory, ILogger<Idempotence> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    /// <summary>
    /// <paramref name="operationId"/> vide : exécution directe sans rejeu (les postes dont
    /// l'enveloppe n'est pas encore mise à niveau n'envoient pas d'identifiant).
    /// Sinon, les exécutions de la même opération attendent leur tour à la porte.
    /// </summary>
    public async Task<T?> ExecuterUneFoisAsync<T>(string? operationId, string methode,
        int? employeId, Func<Task<T>> operation, CancellationToken ct = default)
    {
        // A null, empty or whitespace-only identifier skips both the gate and the log: every call
        // runs the operation.
        if (string.IsNullOrWhiteSpace(operationId))
            return await operation();

        // Zone de comptage synchrone : sans ce verrou, deux exécutions concurrentes
        // empêcheraient le nettoyage ci-dessous de voir l'occupation en cours ; et un
        // nettoyage ne peut plus supprimer la porte d'un tiers entré entre-temps.
        var porte = EntrerPorte(operationId);
        try
        {
            // If ct is cancelled while waiting, the semaphore was never acquired, so only the
            // outer finally runs and the occupancy is still released.
            await porte.Verrou.WaitAsync(ct);
            try
            {
                return await ExecuterSousPorteAsync(operationId, methode, employeId, operation, ct);
            }
            finally { porte.Verrou.Release(); }
        }
        finally
        {
            SortirPorte(operationId, porte);
        }
    }

    /// <summary>Zone protégée de la porte : vérification, écriture, résultat.</summary>
    private async Task<T?> ExecuterSousPorteAsync<T>(string operationId, string methode, int? employeId,
        Func<Task<T>> operation, CancellationToken ct)
    {
        // Déjà exécutée ? Le résultat est rejoué, l'opération n'est pas relancée.
        var (trouve, memorise) = await LireResultatAsync<T>(operationId, ct);
        // A stored result that deserializes to null is treated as absent and the operation runs
        // again.
        if (trouve && memorise is not null)
        {
            _logger.LogInformation("Opération {OperationId} déjà exécutée — résultat rejoué.", operationId);
            return memorise;
        }

        // The operation runs before its log is saved; if the process stops between the two, a
        // later call runs it again.
        var resultat = await operation();
        try
        {
            using var db = _dbFactory();
            // A duplicate OperationId is expected to fail at save with DbUpdateException, which
            // relies on a uniqueness rule in the database.
            db.MobileOperationLogs.Add(new MobileOperationLog
            {
                OperationId = operationId,
                Methode = methode,
                EmployeSetId = employeId,
                ResultatJson = JsonSerializer.Serialize(resultat, WireJson.Options)
            });
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Un appel concurrent a écrit juste avant — rare : le résultat mémorisé
            // est rejoué.
            _logger.LogWarning("Course détectée sur l'opération {OperationId} — résultat mémorisé conservé.", operationId);
            var (relu, existant) = await LireResultatAsync<T>(operationId, ct);
            // If the stored result cannot be read back, the result just computed is returned
            // instead.
            return relu && existant is not null ? existant : resultat;
        }
        return resultat;
    }

    /// <summary>
    /// Retient la porte de l'opération et la crée au premier arrivé : le compteur
    /// d'occupation est tenu ici, à l'intérieur de la même zone synchrone — d'où le
    /// nettoyage de <see cref="SortirPorte"/>.
    /// </summary>
    private Porte EntrerPorte(string operationId)
    {
        lock (_portes)
        {
            if (!_portes.TryGetValue(operationId, out var porte))
                _portes[operationId] = porte = new Porte();
            porte.Occupants++;
            return porte;
        }
    }

    /// <summary>
    /// Libère la porte et la supprime quand plus personne n'attend. La condition porte
    /// sur l'occupation, pas sur le verrou disponible : tenter d'acquérir le verrou
    /// pour savoir s'il reste de l'attente serait une course — un arrivant qui l'a
    /// repéré verrait sa porte retirée du dictionnaire et se verrouillerait sur un
    /// objet orphelin, en parallèle avec son successeur.
    /// </summary>
    private void SortirPorte(string operationId, Porte porte)
    {
        lock (_portes)
        {
            // Removed only at zero: any caller still holding a reference keeps the same entry.
            if (--porte.Occupants == 0) _portes.Remove(operationId);
        }
    }

    private async Task<(bool Trouve, T? Resultat)> LireResultatAsync<T>(string operationId, CancellationToken ct)
    {
        using var db = _dbFactory();
        var json = await db.MobileOperationLogs.AsNoTracking()
            .Where(o => o.OperationId == operationId)
            .Select(o => o.ResultatJson)
            .FirstOrDefaultAsync(ct);

        // With no log, Trouve is false (even for a value-type T, whose default is never null),
        // which the caller treats as "not yet executed".
        if (string.IsNullOrEmpty(json)) return (false, default); // aucun log ou résultat vide
        try { return (true, JsonSerializer.Deserialize<T>(json, WireJson.Options)); }
        catch (JsonException)
        {
            _logger.LogError("Résultat mémorisé illisible pour l'opération {OperationId}.", operationId);
            // Throwing blocks the operation from running again: a log exists, so it already ran
            // once.
            throw new InvalidOperationException(
                "Cette opération a déjà été exécutée mais son résultat est illisible. Vérifiez sur le poste.");
        }
    }

    /// <summary>
    /// Occupation d'une porte — tous les accès se font sous verrou sur le dictionnaire,
    /// par <see cref="EntrerPorte"/> et <see cref="SortirPorte"/>.
    /// </summary>
    private sealed class Porte
    {
        public int Occupants;
        public readonly SemaphoreSlim Verrou = new(1, 1);
    }
}
