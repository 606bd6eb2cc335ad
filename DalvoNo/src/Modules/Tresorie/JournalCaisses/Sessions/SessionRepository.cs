/*
 * Closes, corrects and reopens cash-register sessions, and checks whether a session is open. Each
 * changing method gets a context from the factory, opens a transaction, re-reads the session by
 * Id, edits it, saves, commits, and then copies the stored values back onto the caller's object.
 * MontantCloture holds the counted amount minus the float (FondCaisse), so the counted amount is
 * recovered by adding FondCaisse back. Observations grow as lines joined with Environment.NewLine,
 * never overwritten once set.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

public partial class SessionRepository : Repository<SessionSet>
{
    /// <summary>
    /// Each method calls the factory for its own context and works only through it.
    /// </summary>
    public SessionRepository(Func<DbContext> dbContextFactory) : base(dbContextFactory)
    {
    }

    /// <summary>
    /// Stamps local time and stores the counted amount net of the float: counted 15000 with a float
    /// of 2000 stores 13000. Throws InvalidOperationException when the row no longer exists.
    /// </summary>
    public async Task ClotureSession(SessionSet sessionSet,
        decimal montantCompte,
        int? employeIdCloture,
        string? observations)
    {
        var context = _dbContextFactory();
        await using var transaction = await context.Database.BeginTransactionAsync();

        // Edits are made on the tracked row read here, not on the caller's object, which may be
        // stale.
        var fresh = await context.Set<SessionSet>().FirstOrDefaultAsync(s => s.Id == sessionSet.Id)
            ?? throw new InvalidOperationException("cette session n'existe plus.");

        fresh.DateCloture = DateTime.Now;
        fresh.MontantCloture = montantCompte - fresh.FondCaisse;
        fresh.EmployeSetIdCloture = employeIdCloture;
        if (!string.IsNullOrWhiteSpace(observations))
        {
            // A blank note leaves existing observations untouched; otherwise it is added as a new
            // line.
            fresh.Observations = string.IsNullOrWhiteSpace(fresh.Observations)
                ? observations
                : fresh.Observations + Environment.NewLine + observations;
        }

        await context.SaveChangesAsync();
        await transaction.CommitAsync();

        // Reloading after commit brings in stored columns this method never sets, such as
        // MontantTheorique and MontantDifference, before they are copied to the caller's object.
        await context.Entry(fresh).ReloadAsync();
        sessionSet.DateCloture = fresh.DateCloture;
        sessionSet.MontantCloture = fresh.MontantCloture;
        sessionSet.EmployeSetIdCloture = fresh.EmployeSetIdCloture;
        sessionSet.Observations = fresh.Observations;
        sessionSet.MontantTheorique = fresh.MontantTheorique;
        sessionSet.MontantTheoriqueTPE = fresh.MontantTheoriqueTPE;
        sessionSet.MontantDifference = fresh.MontantDifference;
    }

    /// <summary>
    /// Re-clôture une session déjà fermée (erreur de comptage) : seul le montant
    /// compté est corrigé, le reste de la clôture (date, employé clôture) est
    /// conservé, l'historique est noté dans les observations.
    /// </summary>
    public async Task<decimal> RecloturerSession(SessionSet sessionSet, decimal montantCompte, string motif)
    {
        var context = _dbContextFactory();
        await using var transaction = await context.Database.BeginTransactionAsync();

        var fresh = await context.Set<SessionSet>().FirstOrDefaultAsync(s => s.Id == sessionSet.Id)
            ?? throw new InvalidOperationException("cette session n'existe plus.");

        // Only closed sessions can be corrected; an open one must go through ClotureSession.
        if (!fresh.DateCloture.HasValue)
            throw new InvalidOperationException("cette session est encore ouverte : utilisez la clôture, pas la re-clôture.");

        // Rebuilds the previous counted amount: stored 13000 plus float 2000 gives 15000. An equal
        // new count returns at once, so nothing is saved, no note is added and the transaction is
        // not committed.
        var ancienMontantCompte = fresh.MontantCloture + fresh.FondCaisse;
        if (ancienMontantCompte == montantCompte)
            return ancienMontantCompte;

        fresh.MontantCloture = montantCompte - fresh.FondCaisse;
        // The history line records the local time, both counted amounts with two decimals, and the
        // motif.
        var entree = $"Re-clôture du {DateTime.Now:dd/MM/yyyy HH:mm} : montant compté {ancienMontantCompte:N2} → {montantCompte:N2} DA. Motif : {motif}";
        fresh.Observations = string.IsNullOrWhiteSpace(fresh.Observations)
            ? entree
            : fresh.Observations + Environment.NewLine + entree;

        await context.SaveChangesAsync();
        await transaction.CommitAsync();

        await context.Entry(fresh).ReloadAsync();
        sessionSet.MontantCloture = fresh.MontantCloture;
        sessionSet.Observations = fresh.Observations;
        sessionSet.MontantTheorique = fresh.MontantTheorique;
        sessionSet.MontantDifference = fresh.MontantDifference;

        // Returns the previous counted amount so the caller can show the change.
        return ancienMontantCompte;
    }

    /// <summary>
    /// Réouvre une session ferme sur le même poste. Impossible si une session
    /// plus récente existe déjà sur ce poste (on ne réouvre que la dernière
    /// session du poste, pour préserver l'historique et les numéros de
    /// bon/reçu dans l'ordre chronologique).
    /// </summary>
    public async Task ReouvrirSession(SessionSet sessionSet, string? motif = null)
    {
        var context = _dbContextFactory();
        await using var transaction = await context.Database.BeginTransactionAsync();

        var fresh = await context.Set<SessionSet>().FirstOrDefaultAsync(s => s.Id == sessionSet.Id)
            ?? throw new InvalidOperationException("cette session n'existe plus.");

        if (!fresh.DateCloture.HasValue)
            throw new InvalidOperationException("cette session est déjà ouverte.");

        // Finds another session on the same poste that is still open or was opened later. Sorting
        // on the open flag first puts any open session ahead, so the error names it before any
        // later closed one.
        var plusRecente = await context.Set<SessionSet>().AsNoTracking()
            .Where(o => o.PosteSetId == fresh.PosteSetId
                && o.Id != fresh.Id
                && (o.DateCloture == null || o.DateOuverture > fresh.DateOuverture))
            .OrderByDescending(o => o.DateCloture == null)
            .ThenByDescending(o => o.DateOuverture)
            .FirstOrDefaultAsync();
        if (plusRecente != null)
            throw new InvalidOperationException(plusRecente.DateCloture == null
                ? $"cette caisse a déjà une session ouverte (depuis le {plusRecente.DateOuverture:dd/MM/yyyy HH:mm}). Clôturez-la d'abord."
                : "une session plus récente existe sur cette caisse — seule la dernière session peut être réouverte.");

        // Clears all closing data, including MontantDifference, so the session is open again as if
        // never closed.
        fresh.DateCloture = null;
        fresh.MontantCloture = 0;
        fresh.MontantDifference = 0;
        fresh.EmployeSetIdCloture = null;
        var entree = $"Réouverte le {DateTime.Now:dd/MM/yyyy HH:mm}" + (string.IsNullOrWhiteSpace(motif) ? string.Empty : $" : {motif}");
        fresh.Observations = string.IsNullOrWhiteSpace(fresh.Observations)
            ? entree
            : fresh.Observations + Environment.NewLine + entree;

        await context.SaveChangesAsync();
        await transaction.CommitAsync();

        // No reload here: values come straight from the tracked entity after saving.
        sessionSet.DateCloture = fresh.DateCloture;
        sessionSet.MontantCloture = fresh.MontantCloture;
        sessionSet.MontantDifference = fresh.MontantDifference;
        sessionSet.EmployeSetIdCloture = fresh.EmployeSetIdCloture;
        sessionSet.Observations = fresh.Observations;
        sessionSet.MontantTheorique = fresh.MontantTheorique;
        sessionSet.MontantTheoriqueTPE = fresh.MontantTheoriqueTPE;
    }

    /// <summary>
    /// Returns the open session of the given poste with its PosteSet loaded and untracked, or null
    /// when none is open.
    /// </summary>
    public Task<SessionSet?> GetSessionOuverteAsync(int posteCaisseId) =>
        _dbContextFactory().Set<SessionSet>().AsNoTracking()
            .Include(s => s.PosteSet)
            .FirstOrDefaultAsync(s => s.PosteSetId == posteCaisseId && s.DateCloture == null);

    /// <summary>
    /// Gives false both for a closed session and for an Id that no longer exists.
    /// </summary>
    public Task<bool> EstToujoursOuverteAsync(int sessionId) =>
        _dbContextFactory().Set<SessionSet>().AsNoTracking()
            .AnyAsync(s => s.Id == sessionId && s.DateCloture == null);
}
