using System.Globalization;
using DalvoNo.Models;

namespace DalvoNo.Modules.Taches;

/// <summary>
/// Calcule les occurrences du jour d'un gabarit récurrent.
/// </summary>
public static class RecurrencesTaches
{
    public const string Quotidienne = "Quotidienne";
    public const string Hebdomadaire = "Hebdomadaire";
    public const string Mensuelle = "Mensuelle";

    /// <summary>
    /// Retourne l'heure de l'occurrence si ce gabarit en a une pour ce jour-là.
    /// </summary>
    public static DateTime? OccurrenceDuJour(TacheRecurrenteSet m, DateTime maintenant)
    {
        if (!m.Actif)
            return null;

        var jour = maintenant.Date;
        if (!EstDu(m, jour))
            return null;

        // Heure is a time of day added to midnight, e.g. 08:30 gives the day at 08:30.
        var quand = jour + m.Heure;

        // Pas rétroactif : un gabarit créé après l'heure du jour ne « rattrape » pas une
        // occurrence déjà passée.
        if (m.CreeLe > quand)
            return null;

        return quand;
    }

    /// <summary>
    /// Est-ce un jour où ce gabarit doit produire une occurrence ? Le cœur de
    /// <see cref="OccurrenceDuJour"/>, interrogeable sur n'importe quel jour.
    /// </summary>
    public static bool EstDu(TacheRecurrenteSet m, DateTime jour)
    {
        // JoursSemaine is a bit mask indexed by DayOfWeek, Sunday = bit 0; for example 0b0010010
        // means Monday and Thursday.
        return m.Frequence switch
        {
            Hebdomadaire => (m.JoursSemaine & (1 << (int)jour.DayOfWeek)) != 0,
            // Un « 31 » en février sort en dernier jour du mois plutôt qu'en rien du tout,
            // et pas en débordement sur mars.
            Mensuelle => jour.Day == Math.Min(
                Math.Max(1, m.JourDuMois),
                DateTime.DaysInMonth(jour.Year, jour.Month)),
            _ => true
        };
    }

    /// <summary>
    /// Étapes d'une tâche, une par ligne.
    /// </summary>
    public static List<string> Etapes(string? texte) =>
        (texte ?? "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();

    /// <summary>
    /// Clé stable d'une occurrence.
    /// </summary>
    public static string Cle(int recurrenteId, DateTime jour)
    {
        // Keyed per template and per day, so at most one occurrence per day can share a key; e.g.
        // "recur:12:20240305".
        return "recur:" + recurrenteId.ToString(CultureInfo.InvariantCulture)
            + ":" + jour.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    }

    /// <summary>Description lisible de la récurrence, par exemple « Chaque lun, jeu à 08:30 ».</summary>
    public static string Decrire(TacheRecurrenteSet m)
    {
        var heure = m.Heure.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
        // Any frequency other than weekly or monthly is described, and scheduled, as daily.
        return m.Frequence switch
        {
            Hebdomadaire => "Chaque " + string.Join(", ",
                    Enumerable.Range(0, 7)
                        .Where(i => (m.JoursSemaine & (1 << i)) != 0)
                        .Select(i => NomsJours[i]))
                + " à " + heure,
            Mensuelle => $"Le {m.JourDuMois} de chaque mois à {heure}",
            _ => "Chaque jour à " + heure
        };
    }

    /// <summary>
    /// Order follows DayOfWeek, so index i matches bit i of JoursSemaine.
    /// </summary>
    private static readonly string[] NomsJours = { "dim", "lun", "mar", "mer", "jeu", "ven", "sam" };
}
