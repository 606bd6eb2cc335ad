using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Résout une <see cref="PeriodeCle"/> (ou un intervalle personnalisé) en dates calendaires du jour,
/// par rapport à l'horloge locale du poste. La semaine commence le lundi.</summary>
public static class PeriodeResolver
{
    /// <summary>Dates civiles de début et de fin (incluses) de la période demandée.</summary>
    /// <remarks>Exceptions : <see cref="ArgumentException"/> si une date manque en <see cref="PeriodeCle.Personnalisee"/>.</remarks>
    public static (DateOnly Du, DateOnly Au) Resoudre(DashboardRequest requete, DateTime? maintenantLocal = null)
    {
        // Passing maintenantLocal fixes "today" for tests; without it the server's local clock
        // decides the day boundaries.
        DateOnly aujourdhui = DateOnly.FromDateTime(maintenantLocal ?? DateTime.Now);
        return requete.Periode switch
        {
            PeriodeCle.AujourdHui => (aujourdhui, aujourdhui),
            PeriodeCle.Semaine =>
                // DayOfWeek.Monday = 1 ... Sunday = 0 : (Day + 6) % 7 donne le nombre de jours écoulés depuis le lundi.
                (aujourdhui.AddDays(-(((int)aujourdhui.DayOfWeek + 6) % 7)), aujourdhui),
            PeriodeCle.Mois => (new DateOnly(aujourdhui.Year, aujourdhui.Month, 1), aujourdhui),
            PeriodeCle.Annee => (new DateOnly(aujourdhui.Year, 1, 1), aujourdhui),
            PeriodeCle.Personnalisee => (
                requete.Du ?? throw new ArgumentException("Période personnalisée: 'du' est obligatoire."),
                requete.Au ?? throw new ArgumentException("Période personnalisée: 'au' est obligatoire.")),
            _ => (aujourdhui, aujourdhui)
        };
    }

    /// <summary>Clé entière d'une date (AAAAMMJJ).</summary>
    public static int DateKey(DateOnly d) => d.Year * 10000 + d.Month * 100 + d.Day;
}
