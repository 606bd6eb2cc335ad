using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Statistiques.Services;

/// <summary>
/// Verrou global du recalcul des agrégats, partagé par tous les postes : un verrou consultatif
/// de transaction, libéré au commit.
/// </summary>
public static class AnalyticsVerrou
{
    public const long Cle = 20260907001L;

    /// <summary>
    /// The lock ends only when the transaction does, so the caller must hold an open transaction or
    /// it is released at once.
    /// </summary>
    public static Task PrendreAsync(AppDbContext ctx, CancellationToken ct)
        => ctx.Database.ExecuteSqlRawAsync($"SELECT pg_advisory_xact_lock({Cle})", ct);
}
