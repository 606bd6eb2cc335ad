using DalvoNo.Models;

namespace DalvoNo.Modules.Taches;

/// <summary>
/// Indicateurs de suivi des tâches de chaque employé (vue Tâches de l'officine). Pour chaque employé, et
/// pour les non-affectées de l'équipe / celles du titulaire, on calcule les effectifs (en retard, à valider,
/// en cours, bloquées, non vues), les réalisations du jour et de la période, le taux de respect des
/// échéances, et les délais moyens de première prise et de réalisation. <br/>
/// Une tâche est <b>vue</b> quand l'employé l'a marquée <c>Vue</c>, l'a prise (<c>Prise</c>) ou l'a avancée
/// (<c>EtapeCochee</c>/<c>PointAvancement</c>) depuis sa dernière affectation à cet employé. Méthodes pures
/// (pas de SQL ni de WPF) → testables.
/// </summary>
public static class SuiviTaches
{
    /// <summary>
    /// Calcule les indicateurs pour les employés, plus une ligne pour les non-affectées à l'équipe et une
    /// pour les non-affectées au titulaire (s'il y en a) ; le tri fait passer les lignes d'employés devant
    /// ces lignes de groupe.
    /// </summary>
    public static List<IndicateursEmploye> Calculer(
        IReadOnlyCollection<EmployeSuiviEntree> employes,
        IReadOnlyCollection<TacheSet> taches,
        IReadOnlyCollection<TacheEvenementSet> evenements,
        DateTime maintenant,
        DateTime debutPeriode)
    {
        // Events are sorted by time once, here, so each task's list is chronological: EstVue takes
        // the last matching assignment and the delay to first pickup takes the first "Prise" that
        // falls in the period.
        var evtParTache = evenements.GroupBy(e => e.TacheId)
            .ToDictionary(g => g.Key, g => g.OrderBy(e => e.Le).ToList());

        var resultats = new List<IndicateursEmploye>();
        foreach (var e in employes)
            resultats.Add(Pour(e.EmployeId, e.Nom, e.Presence,
                taches.Where(t => t.EmployeSetId == e.EmployeId).ToList(), evtParTache, maintenant, debutPeriode));
        // A task with no employee counts in only one group row: a recipient read as Titulaire
        // sends it to the holder row, any other recipient to the team row.
        var nonAff = taches.Where(t => t.EmployeSetId == null
            && DestinataireTache.Lire(t.Destinataire).Genre != GenreDestinataire.Titulaire).ToList();
        // The team row is always added, even with every count at zero; presence Absent only fills
        // the field, since a group has no presence.
        resultats.Add(Pour(null, "Non affectées (équipe)", EtatPresence.Absent, nonAff, evtParTache, maintenant, debutPeriode));
        var nonAffTit = taches.Where(t => t.EmployeSetId == null
            && DestinataireTache.Lire(t.Destinataire).Genre == GenreDestinataire.Titulaire).ToList();
        var ligneTit = Pour(null, "Titulaire", EtatPresence.Absent, nonAffTit, evtParTache, maintenant, debutPeriode);
        // The holder row is shown only when it has open tasks or tasks done in the period;
        // scheduled-only tasks do not make it appear.
        if (ligneTit.Ouvertes + ligneTit.FaitesPeriode > 0) resultats.Add(ligneTit);
        return resultats
            .OrderByDescending(r => r.EmployeId != null) // les employés d'abord, les groupes (non-affectées) en dernier
            .ThenByDescending(r => r.Urgence)
            .ThenBy(r => r.Nom, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Builds one row from the given tasks. A null employeId marks a group row, and then unseen
    /// tasks are never counted.
    /// </summary>
    private static IndicateursEmploye Pour(
        int? employeId, string nom, EtatPresence presence,
        IEnumerable<TacheSet> taches,
        Dictionary<Guid, List<TacheEvenementSet>> evenements,
        DateTime maintenant, DateTime debutPeriode)
    {
        var r = new IndicateursEmploye { EmployeId = employeId, Nom = nom, Presence = presence };
        var jour = maintenant.Date;
        var demain = jour.AddDays(1);
        var delaisPrise = new List<double>();
        var delaisRealisation = new List<double>();
        int avantEcheance = 0, suiviEcheance = 0;

        foreach (var t in taches)
        {
            var ouverte = StatutsTache.EstOuvert(t.Statut);
            var evts = evenements.TryGetValue(t.Id, out var liste) ? liste : [];
            // Delays are measured from the later of creation and scheduling, so a task created
            // early but scheduled later is not charged for the wait before it was due.
            var apogee = t.ProgrammeeLe > t.CreeLe ? t.ProgrammeeLe : t.CreeLe;

            if (ouverte)
            {
                // A task scheduled for later is kept out of every period and delay figure by the
                // continue; it counts as planned today only if its time falls before midnight.
                if (t.ProgrammeeLe > maintenant)
                {
                    r.Programmees++;
                    if (t.ProgrammeeLe < demain) r.PrevuesAujourdhui++;
                    continue;
                }
                else
                {
                    r.Ouvertes++;
                    // Every open task that has already started counts as planned for today,
                    // whatever its original date, so overdue work adds to today's load.
                    r.PrevuesAujourdhui++;
                    if (AvancementTache.EstEnRetard(t, maintenant)) r.EnRetard++;
                    switch (t.Statut)
                    {
                        case "EnCours": r.EnCours++; break;
                        case "Bloquee": r.Bloquees++; break;
                        case "AValider": r.AValider++; break;
                    }
                    // Only tasks still in AFaire can be unseen; a task taken or being worked on
                    // has already been seen.
                    if (t.Statut == "AFaire" && employeId != null && !EstVue(evts, employeId.Value)) r.NonVues++;
                }
            }
            else if (t.Statut == "Faite")
            {
                // Done today means finished from 00:00 up to but not including the next 00:00, in
                // the same clock as maintenant.
                if (t.TermineeLe is { } tj && tj >= jour && tj < demain)
                {
                    r.FaitesAujourdhui++; r.PrevuesAujourdhui++;
                }
            }

            if (t.Statut == "Faite" && t.TermineeLe is { } termPeriode && termPeriode >= debutPeriode)
            {
                r.FaitesPeriode++;
                // Negative delays (finished before creation or scheduling) are clamped to 0 so
                // they cannot pull the average down.
                delaisRealisation.Add(Math.Max(0, (termPeriode - apogee).TotalMinutes));
                if (t.Echeance is { } e1)
                {
                    suiviEcheance++;
                    if (termPeriode <= e1) avantEcheance++;
                }
            }
            else if (ouverte && t.Statut == "AValider" && t.TermineeLe is { } termVal && termVal >= debutPeriode)
            {
                if (t.Echeance is { } e2)
                {
                    suiviEcheance++;
                    if (termVal <= e2) avantEcheance++;
                }
            }
            else if (ouverte && t.Echeance is { } ech3 && ech3 >= debutPeriode && ech3 < maintenant && t.Statut != "Bloquee")
            {
                suiviEcheance++;
            }

            if (evts.FirstOrDefault(e => e.Type == "Prise" && e.Le >= debutPeriode) is { } prise)
                delaisPrise.Add(Math.Max(0, (prise.Le - apogee).TotalMinutes));
            r.Refus += evts.Count(e => e.Type == "Refusee" && e.Le >= debutPeriode);
        }

        r.DelaiMoyenPriseMinutes = delaisPrise.Count == 0 ? null : delaisPrise.Average();
        r.DelaiMoyenRealisationMinutes = delaisRealisation.Count == 0 ? null : delaisRealisation.Average();
        // Example: 7 on time out of 9 tracked gives round(77.8) = 78. With no task tracked the
        // rate is null, not 0.
        r.TauxALHeure = suiviEcheance == 0 ? null : (int)Math.Round(100.0 * avantEcheance / suiviEcheance);
        return r;
    }

    /// <summary>« La tâche a-t-elle été vue / avancée par cet employé ? » — pure, ne dépend que du <c>Type</c>
    /// et de <c>Le</c> des événements (et du <c>Texte</c> d'Affectée/Réaffectée pour retrouver le bon
    /// affecté après une réaffectation) ; testable.</summary>
    public static bool EstVue(IReadOnlyList<TacheEvenementSet> evts, int employeId)
    {
        var marque = MarqueEmploye(employeId);
        // Only the last assignment that names this employee resets "seen". With none, every
        // matching event from this employee counts.
        var depuis = evts.Where(e => (e.Type == "Affectee" || e.Type == "Reaffectee")
                && (e.Texte?.Contains(marque) ?? false)).Select(e => (DateTime?)e.Le).LastOrDefault()
            ?? DateTime.MinValue;
        return evts.Any(e => e.EmployeSetId == employeId && e.Le >= depuis
                && (e.Type == "Vue" || e.Type == "Prise"
                    || e.Type == "EtapeCochee" || e.Type == "PointAvancement"));
    }

    /// <summary>Marque d'identité de l'employé, cherchée dans le texte des événements d'affectation.</summary>
    public static string MarqueEmploye(int employeId) => $"[employe:{employeId}]";

    /// <summary>Délai lisible pour l'indicateur : « x min », « x h », sinon la durée lisible ; « — » si nul.</summary>
    public static string DelaiLisible(double? minutes)
    {
        // Values under an hour are rounded to minutes, so 59.6 shows "60 min". Whole hours up to
        // 72 h show "h", e.g. 180 gives "3 h"; 4500 (75 h) gives "3 j 3 h".
        if (minutes is not { } m) return "—";
        if (m < 60) return $"{Math.Round(m)} min";
        if (m % 60 == 0 && m <= 72 * 60) return $"{(int)(m / 60)} h";
        return TacheLigne.DureeLisible(TimeSpan.FromMinutes(Math.Round(m)));
    }
}
