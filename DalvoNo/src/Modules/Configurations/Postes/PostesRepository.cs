using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Configurations.Postes;

/// <summary>Un appareil tel que vu par l’écran de fusion — un <see cref="PosteSet"/>
/// plus ce que les tables liées au poste savent en dire.</summary>
/// <param name="NumeroSerie">L’identité même de l’appareil : le disque. Deux lignes partagent
/// le même SN quand un démarrage a produit un doublon — c’est le cas qu’on fusionne.</param>
/// <param name="Sessions">Sessions ouvertes depuis ce poste — l’historique qu’une fusion préserve.</param>
/// <param name="SessionOuverte">Le poste garde une session sans `DateFin`.</param>
/// <param name="Rattaches">Postes qui se déclarent rattachés à celui-ci — les perdre les laisserait
/// pointer dans le vide, donc silencieusement hors de la caisse.</param>
public record PosteMergeRow(
    int Id,
    string? NomPC,
    string? NomCaisse,
    string? NumeroSerie,
    bool IsCaisse,
    int? PosteCaisseId,
    int Sessions,
    bool SessionOuverte,
    int Rattaches);

/// <summary>Le compte de ce qu’une fusion a réellement touché.</summary>
public record PosteMergeResult(
    int DoublonsSupprimes,
    int SessionsRepointees,
    int RattachementsRepointes);

public class PostesRepository : Repository<PosteSet>
{
    public PostesRepository(Func<DbContext> dbContextFactory) : base(dbContextFactory) { }

    /// <summary>
    /// Tous les postes, avec leurs sessions et leurs rattachements, triés par nom de PC —
    /// de quoi repérer les doublons à fusionner.
    /// </summary>
    public async Task<List<PosteMergeRow>> GetMergeCandidatesAsync()
    {
        // The context is never disposed in this method.
        var ctx = _dbContextFactory();

        // Counts and the open-session flag are computed by the database, so sessions are never
        // loaded into memory.
        var postes = await ctx.Set<PosteSet>().AsNoTracking()
            .Select(p => new
            {
                p.Id, p.NomPC, p.NomCaisse, p.NumeroSerie, p.IsCaisse, p.PosteCaisseId,
                Sessions = p.Sessions!.Count,
                SessionOuverte = p.Sessions!.Any(s => s.DateCloture == null),
            })
            .ToListAsync();

        // Linked counts are computed in memory over all records, so each row costs a pass over the
        // list; fine for a small number of workstations.
        return postes.Select(p => new PosteMergeRow(
            p.Id, p.NomPC, p.NomCaisse, p.NumeroSerie, p.IsCaisse, p.PosteCaisseId,
            p.Sessions, p.SessionOuverte,
            postes.Count(x => x.PosteCaisseId == p.Id)))
            .OrderBy(p => p.NomPC)
            .ToList();
    }

    /// <summary>
    /// Fusionne une liste de doublons sur le poste à conserver, en repointant tout ce qui les
    /// référence AVANT de les supprimer.
    ///
    /// <para>
    /// Tout va dans une transaction. Au premier échec on annule tout : rien ne doit survivre
    /// à moitié fusionné.
    /// </para>
    /// </summary>
    /// <param name="posteCourantId">Le poste en cours d’utilisation : il ne peut pas faire partie
    /// des doublons supprimés.</param>
    public async Task<PosteMergeResult> MergePostesAsync(
        int principalId, IReadOnlyCollection<int> copyIds, int? posteCourantId = null)
    {
        // Drops the kept workstation and duplicate ids; e.g. principal 4 with copies {4, 7, 7, 9}
        // leaves [7, 9].
        var copies = copyIds.Where(id => id != principalId).Distinct().ToArray();
        if (copies.Length == 0)
            throw new InvalidOperationException("Rien à fusionner — seul le poste à conserver est sélectionné.");

        var ctx = _dbContextFactory();

        var principal = await ctx.Set<PosteSet>().AsNoTracking()
            .Where(p => p.Id == principalId)
            .Select(p => new { p.Id, p.NomPC, p.IsCaisse, p.PosteCaisseId })
            .FirstOrDefaultAsync()
            ?? throw new InvalidOperationException("Le poste à conserver n’est plus dans la base.");

        // The checks from here to the transaction run outside it, so a session opened in between
        // is not seen.
        var doublons = await ctx.Set<PosteSet>().AsNoTracking()
            .Where(p => copies.Contains(p.Id))
            .Select(p => new { p.Id, p.NomPC, SessionOuverte = p.Sessions!.Any(s => s.DateCloture == null) })
            .ToListAsync();

        // A copy deleted or mistyped since the list was loaded makes the counts differ, and the
        // whole merge is refused.
        if (doublons.Count != copies.Length)
            throw new InvalidOperationException("Un des postes à fusionner n’est plus dans la base.");

        // Une session ouverte sur un doublon serait perdue pour la clôture.
        var ouvertes = doublons.Where(c => c.SessionOuverte).Select(c => c.NomPC).ToList();
        if (ouvertes.Count > 0)
            throw new InvalidOperationException(
                $"Session encore ouverte sur {Noms(ouvertes)} — fermez-la avant de fusionner.");

        // Checked after the existence test, so First below is sure to find the current workstation
        // among the duplicates.
        if (posteCourantId is int cible && copies.Contains(cible))
            throw new InvalidOperationException(
                $"{Noms(new[] { doublons.First(c => c.Id == cible).NomPC })} est le poste en cours d’utilisation : il ne peut pas être supprimé.");

        // ExecuteUpdate and ExecuteDelete run directly in SQL and share this explicit transaction,
        // so all the statements commit or roll back together.
        await using IDbContextTransaction transaction = await ctx.Database.BeginTransactionAsync();
        try
        {
            // Sessions must be moved before the delete, otherwise the delete would hit their
            // references to the duplicates.
            var sessions = await ctx.Set<SessionSet>()
                .Where(s => copies.Contains(s.PosteSetId))
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.PosteSetId, principalId));

            // Excluding the kept workstation stops it from being linked to itself when it pointed
            // to one of the duplicates.
            var rattachements = await ctx.Set<PosteSet>()
                .Where(p => p.Id != principal.Id && p.PosteCaisseId != null && copies.Contains(p.PosteCaisseId.Value))
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.PosteCaisseId, principalId));

            // The kept workstation's own link to one of the duplicates is cleared instead.
            await ctx.Set<PosteSet>()
                .Where(p => p.Id == principal.Id && p.PosteCaisseId != null && copies.Contains(p.PosteCaisseId.Value))
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.PosteCaisseId, (int?)null));

            // Duplicates linked to one another were already pointed at the kept one above, so none
            // still references a row being deleted.
            var supprimes = await ctx.Set<PosteSet>()
                .Where(p => copies.Contains(p.Id))
                .ExecuteDeleteAsync();

            await transaction.CommitAsync();

            // Counts come from the database row totals, so they reflect what was actually changed.
            return new PosteMergeResult(supprimes, sessions, rattachements);
        }
        catch
        {
            // Rolls back on any failure, including cancellation, before passing the exception on.
            await transaction.RollbackAsync();
            throw;
        }
    }

    private static string Noms(IEnumerable<string?> noms) =>
        string.Join(", ", noms.Select(n => "« " + n + " »"));
}
