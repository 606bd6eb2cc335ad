using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Règle partagée : un PIN employé n'est demandé que si l'option
/// <c>DemanderPinActionsCritiques</c> est activée <b>et</b> qu'au moins 2 employés <c>Actif</c> sont présents
/// (officine pharmacien seul → aucun PIN).</summary>
public static class PinEmploye
{
    private const int SeuilMultiUtilisateur = 2;

    /// <summary>Lit les deux entrées en base locale via une fabrique de contexte.</summary>
    public static async Task<bool> EstRequisAsync(Func<AppDbContext> dbFactory, CancellationToken ct)
    {
        using AppDbContext db = dbFactory();
        // Only the first settings row is read; with no row the option counts as disabled.
        bool option = await db.Set<ParametreSet>().AsNoTracking().Select(p => p.DemanderPinActionsCritiques).FirstOrDefaultAsync(ct);
        if (!option) return false;
        // Take stops counting at the threshold, since only "at least two" matters.
        int actifs = await db.Set<EmployeSet>().AsNoTracking().Where(e => e.Actif).Take(SeuilMultiUtilisateur).CountAsync(ct);
        return actifs >= SeuilMultiUtilisateur;
    }
}
