/*
 * Fills the date dimension once, by running an embedded SQL script only when DimDates has no rows.
 * The script is read from the assembly's manifest resources and split into batches on GO lines.
 * Each batch is then executed in order as raw SQL.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Models.Statistiques;

namespace DalvoNo.Modules.Statistiques.Services;

public sealed class StatistiquesSchemaDeployer
{
    private readonly Func<AppDbContext> _factory;

    /// <summary>
    /// Prefix plus the file name gives the manifest resource name, e.g.
    /// "DalvoNo.Statistiques.Sql.Pg.StatistiquesDimDateSeed.sql".
    /// </summary>
    private const string Prefix = "DalvoNo.Statistiques.Sql.";

    public StatistiquesSchemaDeployer(Func<AppDbContext> dbContextFactory) =>
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));

    public async Task EnsureDeployedAsync(CancellationToken ct)
    {
        using var ctx = _factory();
        // If any row exists the script is skipped, so later starts do nothing.
        if (!await ctx.DimDates.AnyAsync(ct))
            await RunScriptAsync(ctx, "Pg.StatistiquesDimDateSeed.sql", ct);
    }

    private async Task RunScriptAsync(AppDbContext ctx, string fileName, CancellationToken ct)
    {
        var sql = ReadResource(Prefix + fileName);
        // Batches run one after another with no explicit transaction here, so a failing batch
        // leaves the earlier ones applied.
        foreach (var batch in SplitBatches(sql))
            await ctx.Database.ExecuteSqlRawAsync(batch, ct);
    }

    private static string ReadResource(string logicalName)
    {
        // A missing resource throws instead of returning null.
        using var stream = typeof(StatistiquesSchemaDeployer).Assembly.GetManifestResourceStream(logicalName)
            ?? throw new InvalidOperationException($"Ressource SQL embarquée introuvable : {logicalName}");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Multiline mode splits on lines holding only GO, in any case, with optional whitespace.
    /// "A\nGO\nB" gives "A" and "B". A GO with other text on its line is not split, and empty
    /// batches are dropped.
    /// </summary>
    private static IEnumerable<string> SplitBatches(string sql) =>
        Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
             .Select(b => b.Trim()).Where(b => b.Length > 0);
}
