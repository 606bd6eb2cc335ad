using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.Statistiques.Synthese;
using DalvoNo.Models;

namespace DalvoNo.Modules.Statistiques.Benefice;

/// <summary>
/// Calcule le bénéfice mensuel d'une année.
/// </summary>
public partial class BeneficeRepository
{
    private static readonly string[] MoisFr =
    {
        "JANVIER", "FÉVRIER", "MARS", "AVRIL", "MAI", "JUIN",
        "JUILLET", "AOÛT", "SEPTEMBRE", "OCTOBRE", "NOVEMBRE", "DÉCEMBRE"
    };

    private readonly Func<AppDbContext> _factory;
    private readonly Func<ChifaOfficineContext> _chifaFactory;

    public BeneficeRepository(
        Func<AppDbContext> dbContextFactory,
        Func<ChifaOfficineContext> chifaContextFactory)
    {
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _chifaFactory = chifaContextFactory ?? throw new ArgumentNullException(nameof(chifaContextFactory));
    }

    /// <summary>
    /// Retourne, pour l'année demandée, la ligne de total suivie des mois présents,
    /// du plus récent au plus ancien.
    /// </summary>
    public async Task<List<BeneficeMois>> GetBeneficeMensuelAsync(int annee, CancellationToken ct = default)
    {
        // ── 1. Ventes / COGS par mois ─────────────────────────────────
        var ventes = await GetVentesParMoisAsync(annee, ct);

        // ── 2. Majoration par mois ────────────────────────────────────
        var maj = await GetMajorationChifaParMoisAsync(annee, ct);

        // ── 3. Union des mois présents dans les deux sources, tri DÉCROISSANT ──
        var moisPresents = ventes.Keys.Union(maj.Keys).OrderByDescending(m => m).ToList();

        // ── 4. Détail : une ligne par mois, dans l'ordre décroissant ──
        var lignes = new List<BeneficeMois>(moisPresents.Count);
        foreach (var m in moisPresents)
        {
            // A month found in only one source leaves the other value at its default: zero sales
            // and purchase, or zero markup.
            ventes.TryGetValue(m, out var v);
            maj.TryGetValue(m, out var mj);
            lignes.Add(new BeneficeMois
            {
                Annee = annee,
                MoisNum = m,
                Mois = $"{MoisFr[m - 1]} / {annee}",
                CaGlobal = v.Ca,
                Achat = v.Achat,
                Majoration = mj,
            });
        }

        // ── 5. Ligne de total : somme des détails ─────────────────────
        var tot = new BeneficeMois
        {
            Annee = annee,
            MoisNum = 0,
            Mois = $"TOTAL {annee}",
            IsTotal = true,
            CaGlobal = lignes.Sum(l => l.CaGlobal),
            Achat = lignes.Sum(l => l.Achat),
            Majoration = lignes.Sum(l => l.Majoration),
        };

        // Total en tête, mois en dessous du plus récent au plus ancien.
        var resultat = new List<BeneficeMois> { tot };
        // Total first, so the caller always receives at least one row even for an empty year.
        resultat.AddRange(lignes);
        return resultat;
    }
}
