using DalvoNo.Models;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>Calcul des périodes dues — mêmes règles de bornes que le portail (voir ci-dessous).</summary>
public static class PeriodesRapport
{
    /// <summary>
    /// Borne de rattrapage (Erreur 38/500/10, Option E) : au-delà, les périodes attendent que le
    /// portail les « saute » en avançant le bookmark (pas de backlog d'envois obsolètes).
    /// </summary>
    public const int MaxRattrapage = 7;

    /// <summary>
    /// Périodes dues, chronologiques, pour un rapport de périodicité <paramref name="periodicite"/>
    /// à l'instant <paramref name="maintenant"/> (heure locale de l'officine) :
    /// <list type="bullet">
    ///  <item><description><paramref name="derniereFin"/> renseigné (<c>AgentBookmark.derniere_evaluation</c>) :
    ///    les périodes closes depuis cette date, au plus <paramref name="max"/> — rattrapage d'un arrêt
    ///    ou d'une panne d'exécution.</description></item>
    ///  <item><description><paramref name="derniereFin"/> absent (premier tour) : seule la dernière
    ///    période close est due (jamais un historique antérieur).</description></item>
    /// </list>
    /// </summary>
    public static IReadOnlyList<PeriodeRapport> Dues(PeriodiciteRapport periodicite, DateTime maintenant,
        int heureEnvoi, DateTime? derniereFin, int max = MaxRattrapage)
    {
        // Unknown periodicities yield no period rather than falling into the daily default of
        // DebutDe.
        if (!Enum.IsDefined(periodicite))
            return Array.Empty<PeriodeRapport>();

        // Fin exclusive de la dernière période close : le début de la période en cours.
        var finExclusive = DebutDe(periodicite, maintenant);
        // Avant l'heure d'envoi, la période dont on dispose est celle d'avant — jamais de
        // période encore ouverte (dépôt différé, EUC - section 12.6).
        if (maintenant < finExclusive.AddHours(Math.Clamp(heureEnvoi, 0, 23)))
            finExclusive = DebutDe(periodicite, finExclusive.AddDays(-1));

        var periodes = new List<PeriodeRapport>();
        // At least one period is always produced, even when max is zero or negative; with a
        // bookmark, periods ending at or before derniereFin are never repeated.
        while (periodes.Count < Math.Max(1, max)
            && (derniereFin is null || finExclusive > derniereFin.Value))
        {
            // Recule d'un jour à partir de la fin pour tomber dans la période précédente ;
            // le début canonique se déduit alors de la grille des périodicités.
            var debutExclusif = DebutDe(periodicite, finExclusive.AddDays(-1));
            // Each period ends where the next one starts, so consecutive periods tile the calendar
            // without gaps or overlap.
            periodes.Add(new PeriodeRapport(debutExclusif, finExclusive, Libelle(periodicite, debutExclusif, finExclusive)));

            if (derniereFin is null)
                break; // premier tour : la dernière période close seule
            // Walking backward from the newest closed period; with max 7 and a bookmark ten weeks
            // old, only the seven most recent weeks are returned.
            finExclusive = debutExclusif;
        }
        // Built newest first while walking back, so the list is reversed before returning.
        periodes.Reverse(); // chronologique, le plus ancien d'abord
        return periodes;
    }

    /// <summary>Début canonique de la période qui contient <paramref name="jour"/> (grille des périodicités).</summary>
    public static DateTime DebutDe(PeriodiciteRapport periodicite, DateTime jour)
    {
        // Time of day is dropped so every boundary falls at midnight.
        var d = jour.Date;
        // Example for Hebdomadaire: Sunday gives (0+6)%7 = 6, so it steps back six days to Monday;
        // Monday gives 0.
        return periodicite switch
        {
            PeriodiciteRapport.Hebdomadaire => d.AddDays(-(((int)d.DayOfWeek + 6) % 7)), // lundi
            PeriodiciteRapport.Mensuel => new DateTime(d.Year, d.Month, 1),
            PeriodiciteRapport.Annuel => new DateTime(d.Year, 1, 1),
            _ => d
        };
    }

    /// <summary>
    /// The weekly label shows the last included day, since Fin is exclusive; the month name follows
    /// the current culture.
    /// </summary>
    private static string Libelle(PeriodiciteRapport periodicite, DateTime debut, DateTime fin) => periodicite switch
    {
        PeriodiciteRapport.Hebdomadaire => $"semaine du {debut:dd/MM} au {fin.AddDays(-1):dd/MM/yyyy}",
        PeriodiciteRapport.Mensuel => debut.ToString("MMMM yyyy"),
        PeriodiciteRapport.Annuel => debut.Year.ToString(),
        _ => debut.ToString("dd/MM/yyyy")
    };
}
