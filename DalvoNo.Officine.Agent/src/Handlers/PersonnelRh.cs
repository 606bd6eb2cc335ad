/*
 * Provides shared helpers for leave and schedule handlers. They map leave types both ways between
 * the database enum and the mobile contract enum, and give French labels for leave types and
 * weekdays. They convert between DateTime/TimeSpan and DateOnly/TimeOnly, and read or adjust an
 * employee's leave balance. ImputationAnnuelle gives the day count that callers pass to
 * ReporterSoldeAsync. ReporterSoldeAsync only changes a tracked entity, so the caller's own
 * SaveChangesAsync must persist it.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Models.Enums;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Utilitaires partagés du personnel : conversions et libellés français.</summary>
internal static class PersonnelRh
{
    /// <summary>Ressources de la matrice de permissions.</summary>
    internal const string ResConges = "Conges";
    internal const string ResFichesPaie = "FichesPaie";
    internal const string ResEmploiDuTemps = "EmploiDuTemps";

    /// <summary>
    /// Any value not listed, SansSolde included, falls through to TypeCongeMobile.SansSolde.
    /// </summary>
    internal static TypeCongeMobile VersType(TypeConge t) => t switch
    {
        TypeConge.Annuel => TypeCongeMobile.CongeAnnuel,
        TypeConge.CongeMaladie => TypeCongeMobile.CongeMaladie,
        TypeConge.CongeMaternite => TypeCongeMobile.CongeMaternite,
        TypeConge.AbsenceNonJustifiee => TypeCongeMobile.AbsenceNonJustifiee,
        TypeConge.Recuperation => TypeCongeMobile.Recuperation,
        _ => TypeCongeMobile.SansSolde
    };

    /// <summary>
    /// This is the reverse of VersType, and any unlisted mobile value also ends up as
    /// TypeConge.SansSolde.
    /// </summary>
    internal static TypeConge VersTypeConge(TypeCongeMobile t) => t switch
    {
        TypeCongeMobile.CongeAnnuel => TypeConge.Annuel,
        TypeCongeMobile.CongeMaladie => TypeConge.CongeMaladie,
        TypeCongeMobile.CongeMaternite => TypeConge.CongeMaternite,
        TypeCongeMobile.AbsenceNonJustifiee => TypeConge.AbsenceNonJustifiee,
        TypeCongeMobile.Recuperation => TypeConge.Recuperation,
        _ => TypeConge.SansSolde
    };

    internal static string LibelleType(TypeConge t) => t switch
    {
        TypeConge.Annuel => "Congé annuel",
        TypeConge.CongeMaladie => "Congé de maladie",
        TypeConge.CongeMaternite => "Congé maternité",
        TypeConge.AbsenceNonJustifiee => "Absence injustifiée",
        TypeConge.Recuperation => "Récupération",
        _ => "Sans solde"
    };

    /// <summary>
    /// The order must match DayOfWeek's numbering, which starts with Sunday at 0.
    /// </summary>
    internal static readonly string[] JoursFr = ["Dimanche", "Lundi", "Mardi", "Mercredi", "Jeudi", "Vendredi", "Samedi"];

    /// <summary>
    /// The index is the DayOfWeek integer value, so DayOfWeek.Wednesday (3) gives "Mercredi".
    /// </summary>
    internal static string LibelleJour(DayOfWeek j) => JoursFr[(int)j];

    internal static TimeOnly? VersTimeOnly(TimeSpan? t) => t is { } v ? TimeOnly.FromTimeSpan(v) : null;
    internal static TimeSpan? VersTimeSpan(TimeOnly? t) => t is { } v ? v.ToTimeSpan() : null;

    internal static DateOnly VersDateOnly(DateTime d) => DateOnly.FromDateTime(d);
    /// <summary>
    /// The resulting DateTime is set to midnight of the given day.
    /// </summary>
    internal static DateTime VersDateTime(DateOnly d) => d.ToDateTime(TimeOnly.MinValue);

    internal static async Task ExigerEmployeAsync(AppDbContext db, int employeId, CancellationToken ct)
    {
        // This is a pure existence check: it returns nothing and turns a missing employee into a
        // business error.
        if (!await db.Set<EmployeSet>().AnyAsync(e => e.Id == employeId, ct))
        {
            throw new ErreurMetierException("employe_introuvable", "Cet employé n'existe plus dans la base de l'officine.");
        }
    }

    /// <summary>Soldes d'un employé (`CongesPris` cumulé & `ReliquatConges`) — écran Congés.</summary>
    internal static async Task<SoldeCongesDto> SoldeAsync(AppDbContext db, int employeId, CancellationToken ct)
    {
        EmployeSet? e = await db.Set<EmployeSet>().AsNoTracking().FirstOrDefaultAsync(x => x.Id == employeId, ct);
        // A missing employee yields zero balances instead of an error.
        return e is null
            ? new SoldeCongesDto(employeId, 0m, 0m)
            : new SoldeCongesDto(employeId, e.CongesPris, e.ReliquatConges);
    }

    /// <summary>Nombre de jours pris imputés sur <c>Conges_Pris</c> pour un congé (seuls les congés annuels).</summary>
    internal static decimal ImputationAnnuelle(TypeConge type, DateTime debut, DateTime fin)
    {
        if (type != TypeConge.Annuel)
        {
            return 0m;
        }
        // The count is inclusive and ignores time of day: debut on the 3rd at 18:00 and fin on the
        // 5th at 08:00 give 2 + 1 = 3 days.
        return (fin.Date - debut.Date).Days + 1;
    }

    /// <summary>Applique un delta de jours annuels sur <c>Conges_Pris</c> (≥ 0).</summary>
    internal static async Task ReporterSoldeAsync(AppDbContext db, int employeId, decimal ecart, CancellationToken ct)
    {
        if (ecart == 0m)
        {
            return;
        }
        // This query is tracked (no AsNoTracking), so the change below is written by the caller's
        // next SaveChangesAsync.
        EmployeSet? e = await db.Set<EmployeSet>().FirstOrDefaultAsync(x => x.Id == employeId, ct);
        if (e is null)
        {
            return;
        }
        // The result is clamped at zero: CongesPris 2 with ecart −5 gives 0, not −3.
        e.CongesPris = Math.Max(0m, e.CongesPris + ecart);
    }
}
