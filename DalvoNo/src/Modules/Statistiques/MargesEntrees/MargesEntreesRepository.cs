using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using DalvoNo.Models;
using DalvoNo.Modules.Produits.Marges;

namespace DalvoNo.Modules.Statistiques.MargesEntrees;

/// <summary>
/// Les marges anormales enregistrées à l'entrée, sur une période. Réutilise le moteur d'évaluation
/// des marges (<see cref="MargesRepository"/>) plutôt que de le dupliquer : on charge les lignes
/// d'entrée de la période, on les passe dans <c>EvaluerAsync</c>.
/// </summary>
public class MargesEntreesRepository
{
    private readonly MargesRepository _marges;

    public MargesEntreesRepository(Func<AppDbContext> dbContextFactory)
    {
        // A null factory fails here at construction rather than at the first query.
        _marges = new MargesRepository(dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory)));
    }

    /// <summary>
    /// Toutes les lignes de la période, comparées à leur norme.
    /// </summary>
    public async Task<List<LigneMargeEntree>> ChargerAsync(DateTime du, DateTime au, CancellationToken ct = default)
    {
        var debut = du.Date;
        // The end is the day after "au" at midnight, used as an exclusive bound, so every entry on
        // the last day counts; e.g. du=3 May 14:00, au=5 May 09:00 gives [3 May 00:00, 6 May
        // 00:00).
        var fin = au.Date.AddDays(1);

        var q = await _marges.ChargerLignesAsync(
            l => l.Entree.DateEntree >= debut && l.Entree.DateEntree < fin, ct);

        // EvaluerAsync fills in the status and margin figures on the loaded lines in place, which
        // is why the same list is returned.
        await _marges.EvaluerAsync(q, ct);
        return q;
    }
}
