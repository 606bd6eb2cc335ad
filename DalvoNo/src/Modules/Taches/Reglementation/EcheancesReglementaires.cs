using System;
using System.Collections.Generic;
using System.Globalization;
using DalvoNo.Models;

namespace DalvoNo.Modules.Taches.Reglementation;

/// <summary>
/// Échéances réglementaires : métier PUR, sans EF ni WPF — calculs de dates,
/// clés de rappel, libellés, priorité et états.
/// </summary>
public static class EcheancesReglementaires
{
    /// <summary>Mode d'une obligation datée (échéance légale).</summary>
    public const string ModeEcheance = "Echeance";

    /// <summary>Mode d'un geste répété (routine à fréquence fixe).</summary>
    public const string ModeRoutine = "Routine";

    /// <summary>Préfixe des clés de rappel ; la clé porte l'Id de l'échéance.</summary>
    public const string PrefixeCle = "regl:";

    /// <summary>Clé de l'alerte qui signale les échéances à renseigner.</summary>
    public const string CleARenseigner = "regl:a-renseigner";

    /// <summary>Une échéance due dans les 7 prochains jours passe en priorité haute.</summary>
    public const int JoursHaute = 7;
    /// <summary>
    /// Used only to format the "avant le" date in Titre; the explicit dd/MM/yyyy pattern keeps the
    /// output the same whatever culture the machine runs under.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// True si l'obligation est une ÉCHÉANCE à date — par défaut et pour tout texte
    /// inconnu ; false pour une « Routine ».
    /// </summary>
    public static bool EstEcheance(EcheanceReglementaireSet e)
        => !string.Equals(e.Mode, ModeRoutine, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Le jour où le rappel commence : date d'échéance moins le préavis.
    /// Null pour une échéance sans date.
    /// </summary>
    public static DateTime? DebutRappel(EcheanceReglementaireSet e)
        => e.ProchaineEcheance?.Date.AddDays(-Math.Max(0, e.PreavisJours));

    /// <summary>
    /// True si l'obligation est active, à date, et que la fenêtre de rappel est ouverte.
    /// </summary>
    public static bool EstDue(EcheanceReglementaireSet e, DateTime maintenant)
        => e.Actif && EstEcheance(e)
           && DebutRappel(e) is { } debut && maintenant.Date >= debut;

    /// <summary>Jours jusqu'à l'échéance (négatif = en retard), null si sans date.</summary>
    public static int? JoursRestants(EcheanceReglementaireSet e, DateTime maintenant)
    {
        // A missing date gives null rather than zero, so Priorite falls to 0 and Etat shows "date
        // à renseigner" instead of "aujourd'hui".
        if (e.ProchaineEcheance is not { } prochaine) return null;
        // Both sides are cut to midnight so the time of day never changes the count: an entry due
        // the 10th, checked on the 9th at 23:59, gives 1, not 0.
        return (int)(prochaine.Date - maintenant.Date).TotalDays;
    }

    /// <summary>
    /// Priorité d'affichage : 2 en retard, 1 due dans les <see cref="JoursHaute"/> jours,
    /// 0 sinon (ou sans date).
    /// </summary>
    public static int Priorite(EcheanceReglementaireSet e, DateTime maintenant)
        => JoursRestants(e, maintenant) switch
        {
            < 0 => 2,
            <= JoursHaute => 1,
            _ => 0,
        };

    /// <summary>
    /// La clé du rappel : <c>regl:{Id}:{aaaammjj}</c> (« sans-date » pour une échéance
    /// sans date).
    /// </summary>
    public static string Cle(EcheanceReglementaireSet e)
        => PrefixeCle + e.Id.ToString(CultureInfo.InvariantCulture) + ":"
           + (e.ProchaineEcheance?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? "sans-date");

    /// <summary>L'Id de l'EcheanceReglementaireSet d'une clé d'échéance, ou null.</summary>
    public static int? IdDepuisCle(string? cle)
    {
        // Ordinal comparison, so a key must start with "regl:" in that exact case; the alert key
        // "regl:a-renseigner" passes this test and is rejected later because "a-renseigner" is not
        // a number.
        if (cle is null || !cle.StartsWith(PrefixeCle, StringComparison.Ordinal)) return null;
        // The span avoids allocating substrings; corps is everything after the prefix, for example
        // "42:20250131".
        var corps = cle.AsSpan(PrefixeCle.Length);
        var sep = corps.IndexOf(':');
        // A separator at index 0 means an empty Id and a missing one means no date part; both give
        // null rather than a parse of the whole remainder.
        if (sep <= 0) return null;
        // NumberStyles.None rejects signs, spaces and separators, so only plain digits as written
        // by Cle come back as an Id; a value beyond int range also returns null.
        return int.TryParse(corps[..sep], System.Globalization.NumberStyles.None,
            CultureInfo.InvariantCulture, out var id) ? id : null;
    }

    /// <summary>
    /// L'échéance suivante une fois l'obligation réalisée. À date fixe, on avance
    /// l'échéance d'origine par pas de la périodicité jusqu'à dépasser la date de
    /// réalisation ; sinon, date de réalisation + la périodicité. Null pour une
    /// obligation ponctuelle.
    /// </summary>
    public static DateTime? Suivante(EcheanceReglementaireSet e, DateTime realiseeLe)
    {
        // Zero or negative periodicity marks a one-off obligation; returning null leaves the
        // titulaire to enter any later date by hand, as Consigne tells them.
        if (e.PeriodiciteMois <= 0) return null;
        var base_ = realiseeLe.Date;
        // Stepping from the recorded due date keeps the calendar anchor: a G50 due the 20th and
        // filed on the 25th moves to the 20th of the following month, not to the 25th.
        if (e.DateFixe && e.ProchaineEcheance is { } fixe)
        {
            var ancre = fixe.Date;
            // An anchor on the last day of its month, such as 30 June or 31 March, is treated as
            // end of month, so every step is forced to the last day of the month it lands in.
            var finDeMois = ancre.Day == DateTime.DaysInMonth(ancre.Year, ancre.Month);
            // Stepping from the anchor rather than from the last candidate avoids drift: 31 Jan
            // plus one month gives 28 or 29 Feb, and plus two gives 31 Mar again, not 28 Mar.
            for (var i = 1; i < 1200; i++) // borne de sécurité
            {
                // At most 1199 steps; even at one month each this covers about a century past the
                // anchor before falling back to realiseeLe plus the period.
                var candidat = ancre.AddMonths(i * e.PeriodiciteMois);
                if (finDeMois) // une fin de mois reste une fin de mois
                    candidat = new DateTime(candidat.Year, candidat.Month,
                        DateTime.DaysInMonth(candidat.Year, candidat.Month));
                // Strictly after the completion day, so finishing on the due date itself still
                // moves on to the next period instead of returning the same date.
                if (candidat > base_) return candidat;
            }
        }
        // Reached for floating entries, for fixed ones that have no date yet, or when the loop
        // runs out; AddMonths clamps the day, so 31 Jan plus one month gives 28 or 29 Feb.
        return base_.AddMonths(e.PeriodiciteMois);
    }

    /// <summary>
    /// La prochaine date calendaire (mois + jour) à partir d'aujourd'hui. Sans mois
    /// valide, c'est le jour donné de ce mois-ci ou du mois suivant.
    /// </summary>
    public static DateTime ProchaineDateCalendaire(int mois, int jour, int periodiciteMois,
        DateTime maintenant)
    {
        var aujourdhui = maintenant.Date;
        // The day is clamped to 1–31 and then to the length of each month, so 31 gives 30 Apr or
        // 28 Feb.
        jour = Math.Clamp(jour, 1, 31);
        if (mois is < 1 or > 12)
        {
            // A month of 0 (as on the G50 entry) means the given day of the current or next month;
            // today itself counts as not yet passed.
            var cetMois = new DateTime(aujourdhui.Year, aujourdhui.Month,
                Math.Min(jour, DateTime.DaysInMonth(aujourdhui.Year, aujourdhui.Month)));
            if (cetMois >= aujourdhui) return cetMois;
            var prochainMois = aujourdhui.AddMonths(1);
            return new DateTime(prochainMois.Year, prochainMois.Month,
                Math.Min(jour, DateTime.DaysInMonth(prochainMois.Year, prochainMois.Month)));
        }
        // A missing or zero period falls back to yearly steps, so the date returns once a year.
        var pas = periodiciteMois > 0 ? periodiciteMois : 12;
        // Starting a year back lets the loop find a date earlier in the current year on a short
        // cycle: a quarterly entry anchored to March 31 lands on 30 Jun if today is in April.
        var candidat = new DateTime(aujourdhui.Year - 1, mois,
            Math.Min(jour, DateTime.DaysInMonth(aujourdhui.Year - 1, mois)));
        for (var i = 0; i < 1000; i++)
        {
            var c = candidat.AddMonths(i * pas);
            // Every candidate is rebuilt from the requested day, so a date clamped in one month
            // does not carry a shorter day into the next.
            c = new DateTime(c.Year, c.Month, Math.Min(jour, DateTime.DaysInMonth(c.Year, c.Month)));
            if (c >= aujourdhui) return c;
        }
        // Not reached for a valid month, since 1000 steps of at least one month always pass today;
        // it only keeps the method returning a value.
        return aujourdhui;
    }

    /// <summary>Libellé lisible d'une périodicité en mois.</summary>
    public static string LibellePeriodicite(int mois) => mois switch
    {
        <= 0 => "Ponctuelle",
        1 => "Mensuelle",
        3 => "Trimestrielle",
        6 => "Semestrielle",
        12 => "Annuelle",
        _ when mois % 12 == 0 => $"Tous les {mois / 12} ans",
        _ => $"Tous les {mois} mois",
    };

    /// <summary>
    /// Titre affiché : le libellé, l'employé si le rappel est par salarié, plus
    /// « (avant le jj/mm/aaaa) » dès qu'on connaît la prochaine date.
    /// </summary>
    public static string Titre(EcheanceReglementaireSet e, string? employe)
    {
        // The employee name is trimmed before it is added; a blank or whitespace-only name leaves
        // the plain label.
        var base_ = string.IsNullOrWhiteSpace(employe) ? e.Libelle : $"{e.Libelle} — {employe.Trim()}";
        return e.ProchaineEcheance is { } p
            ? $"{base_} (avant le {p.ToString("dd/MM/yyyy", Fr)})"
            : base_;
    }

    /// <summary>
    /// Ce qu'il faut faire (consigne + référence + note du titulaire) et la règle de
    /// répétition.
    /// </summary>
    public static string Consigne(EcheanceReglementaireSet e)
    {
        var lignes = new List<string>();
        if (!string.IsNullOrWhiteSpace(e.Consigne)) lignes.Add(e.Consigne.Trim());
        if (!string.IsNullOrWhiteSpace(e.Reference)) lignes.Add("Référence : " + e.Reference.Trim());
        if (!string.IsNullOrWhiteSpace(e.Notes)) lignes.Add("Note du titulaire : " + e.Notes.Trim());
        // The last line matches Suivante: a positive period is computed automatically, and zero or
        // less is left to the titulaire.
        lignes.Add(e.PeriodiciteMois > 0
            ? $"Une fois fait, la prochaine échéance se calcule seule ({LibellePeriodicite(e.PeriodiciteMois).ToLowerInvariant()})."
            : "Obligation ponctuelle : une fois faite, le titulaire saisit la prochaine date s'il y en a une.");
        return string.Join("\n", lignes);
    }

    /// <summary>
    /// État lisible pour le titulaire.
    /// </summary>
    public static string Etat(EcheanceReglementaireSet e, DateTime maintenant)
    {
        // Order matters: a disabled entry reads "désactivée" even when it is overdue, and a
        // routine never shows a countdown.
        if (!e.Actif) return "désactivée";
        if (!EstEcheance(e)) return "routine";
        return JoursRestants(e, maintenant) switch
        {
            null => "date à renseigner",
            0 => "aujourd'hui",
            1 => "demain",
            < 0 and var j => $"dépassée de {-j} j",
            var j => $"dans {j} j",
        };
    }
}
