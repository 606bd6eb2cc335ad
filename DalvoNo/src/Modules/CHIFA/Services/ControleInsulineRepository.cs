/*
 * Finds which of a client's CNAS codes designate insulin products and builds a ContexteInsuline
 * from them. The CHIFA context is queried first, if a factory was supplied, and each medicine's
 * DCI code is classified by ControleInsulineCnas.EstInsuline. Only when that finds nothing is the
 * local SPMedicament table queried. If still no insulin code is found, ContexteInsuline.Vide is
 * returned without loading any client data. Otherwise the client's birth date is read, along with
 * whether any of the client's treatment DCIs is an insulin.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Services;

namespace DalvoNo.Modules.CHIFA.Services;

public class ControleInsulineRepository
{
    private readonly Func<DbContext> _dbContextFactory;
    /// <summary>
    /// When null, the CHIFA lookup is skipped and only the local database is used.
    /// </summary>
    private readonly Func<ChifaOfficineContext>? _dbChifaFactory;

    public ControleInsulineRepository(Func<DbContext> dbContextFactory, Func<ChifaOfficineContext>? dbChifaFactory = null)
    {
        _dbContextFactory = dbContextFactory;
        _dbChifaFactory = dbChifaFactory;
    }

    /// <summary>
    /// Returns the trimmed NumEnr of matching insulin medicines, or an empty set when there is no
    /// factory or the query throws; the caller reads an empty set as the cue to fall back.
    /// </summary>
    private async Task<HashSet<string>> InsulinesSelonChifaAsync(List<string> codes, CancellationToken ct)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_dbChifaFactory == null) return result;
        try
        {
            using var ctx = _dbChifaFactory();
            var rows = await ctx.Set<Medicament>()
                .AsNoTracking()
                .Where(m => codes.Contains(m.NumEnr) && m.CodeDci != null)
                .Select(m => new { m.NumEnr, m.CodeDci })
                .ToListAsync(ct);

            foreach (var r in rows.Where(l => ControleInsulineCnas.EstInsuline(l.CodeDci)))
                result.Add(r.NumEnr.Trim());
        }
        catch { /* Repli sur la base locale si échec */ }
        return result;
    }

    public async Task<ContexteInsuline> ChargerAsync(int clientId, IReadOnlyCollection<string> codesCnas, CancellationToken ct = default)
    {
        if (codesCnas == null || codesCnas.Count == 0) return ContexteInsuline.Vide;

        // Example: [" A1 ", "a1", "  "] becomes ["A1"].
        var codes = codesCnas.Where(c => !string.IsNullOrWhiteSpace(c))
                             .Select(c => c.Trim())
                             .Distinct(StringComparer.OrdinalIgnoreCase)
                             .ToList();
        if (codes.Count == 0) return ContexteInsuline.Vide;

        // DCI depuis la base CHIFA, puis repli sur la base locale
        var dciParCode = await InsulinesSelonChifaAsync(codes, ct);
        var pharmaScope = _dbContextFactory();
        // Created after the CHIFA lookup and disposed when the method returns.
        using var _ = pharmaScope;

        // The fallback also runs when CHIFA answered but none of the codes were insulin.
        if (dciParCode.Count == 0)
        {
            var medicaments = await pharmaScope.Set<SPMedicament>()
                .AsNoTracking()
                .Where(m => m.CodeCNAS != null && m.CodeCNAS != "" && codes.Contains(m.CodeCNAS))
                .Select(m => new
                {
                    m.CodeCNAS,
                    Code = m.DCI != null ? m.DCI!.Code : null
                })
                .ToListAsync(ct);

            foreach (var m in medicaments.Where(x => ControleInsulineCnas.EstInsuline(x.Code)))
                dciParCode.Add(m.CodeCNAS.Trim());
        }

        // No insulin code means the client queries are skipped.
        if (dciParCode.Count == 0) return ContexteInsuline.Vide;

        // Date de naissance du client
        var client = await pharmaScope.Set<ClientSet>()
            .AsNoTracking()
            .Where(c => c.Id == clientId)
            .Select(c => new { c.DateNaissance })
            .FirstOrDefaultAsync(ct);

        // DCI des traitements du client
        var sectionsActives = await pharmaScope.Set<ClientTraitementSet>()
            .AsNoTracking()
            .Where(t => t.ClientSetId == clientId && t.CodeDCI != null)
            .Select(t => t.CodeDCI)
            .ToListAsync(ct);

        // An unknown client yields no treatments, so this is false.
        var enDiabetiqueSpecifique = sectionsActives.Any(ControleInsulineCnas.EstInsuline);

        // DateNaissance stays null when no client has this id.
        return new ContexteInsuline
        {
            CodesCnasInsuline = dciParCode,
            InsulineDansTraitementSpecifique = enDiabetiqueSpecifique,
            DateNaissance = client?.DateNaissance,
        };
    }
}
