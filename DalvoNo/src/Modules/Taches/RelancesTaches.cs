using DalvoNo.Models;

namespace DalvoNo.Modules.Taches;

/// <summary>Décision de relance pour une tâche à un instant donné.</summary>
public readonly record struct DecisionRelance(ActionRelance Action, int NouveauNiveau);

/// <summary>
/// Logique pure des relances de tâches — l'équivalent des relances d'alerte, mais pour le
/// travail quotidien : une tâche à faire qui traîne est un risque métier, pas un détail.
///
/// Escalade en trois paliers, pour ne pas harceler : rappeler, puis ouvrir à l'équipe,
/// puis escalader au titulaire.
/// </summary>
public static class RelancesTaches
{
    /// <param name="t">Tâche évaluée.</param>
    /// <param name="maintenant">Instant courant.</param>
    /// <param name="delaiRelanceMinutes">Âge à partir duquel une tâche en retard est relancée.</param>
    /// <param name="delaiEscaladeMinutes">Âge à partir duquel elle est escaladée au dernier palier.</param>
    public static DecisionRelance Evaluer(TacheSet t, DateTime maintenant,
                                          int delaiRelanceMinutes, int delaiEscaladeMinutes)
    {
        var aucune = new DecisionRelance(ActionRelance.Aucune, t.NiveauRelance);

        if (t.Statut != "AFaire" && t.Statut != "EnCours")
            return aucune;

        // A non-positive reminder delay falls back to 60 minutes; escalation is never earlier than
        // the reminder.
        if (delaiRelanceMinutes <= 0)
            delaiRelanceMinutes = 60;
        if (delaiEscaladeMinutes < delaiRelanceMinutes)
            delaiEscaladeMinutes = delaiRelanceMinutes;

        // Rien avant que la tâche soit apparue (programmée ou créée).
        var debutRetard = t.ProgrammeeLe > t.CreeLe ? t.ProgrammeeLe : t.CreeLe;
        if (maintenant < debutRetard)
            return aucune;

        // À faire : l'âge se compte depuis son apparition, ou depuis l'échéance si elle
        // était déjà dépassée. En cours : seulement une fois l'échéance passée.
        System.DateTime debut;
        // A task in progress is never chased before its due date, even if it has been running a
        // long time.
        if (t.Statut == "AFaire")
            debut = t.Echeance is { } due && due < debutRetard ? due : debutRetard;
        else if (t.Echeance is { } echeance && maintenant > echeance)
            debut = echeance;
        else
            return aucune;

        var age = (maintenant - debut).TotalMinutes;
        // With a 60-minute delay and 180-minute escalation: 60 min gives palier 1, 120 min palier
        // 2, 180 min palier 3.
        int palier = age >= delaiEscaladeMinutes ? 3
                   : age >= 2 * delaiRelanceMinutes ? 2
                   : age >= delaiRelanceMinutes ? 1 : 0;

        // Un palier dépassé pour la première fois : on agit ; sinon on ne touche pas.
        if (palier > t.NiveauRelance)
        {
            // Palier 3 is taken directly even if palier 2 was skipped, so levels can jump.
            return palier switch
            {
                // Palier 2 seulement si l'ouverture à l'équipe est possible.
                2 when PeutOuvrirAEquipe(t) => new DecisionRelance(ActionRelance.OuvrirAEquipe, 2),

                // Palier 3 : escalade au titulaire.
                3 => new DecisionRelance(ActionRelance.EscaladerTitulaire, 3),

                // Palier 1, ou repli du palier 2 impossible : on rappelle.
                _ => new DecisionRelance(ActionRelance.Rappeler, palier),
            };
        }

        // Pas encore de quoi monter d'un palier : on laisse souffler, puis un rappel périodique
        // au même palier si elle reste en souffrance.
        if (t.NiveauRelance >= 1 && t.DerniereRelance is { } derniere &&
            (maintenant - derniere).TotalMinutes >= delaiRelanceMinutes)
        {
            // A periodic reminder keeps the current level; it needs DerniereRelance to be set,
            // otherwise nothing is sent.
            return new DecisionRelance(ActionRelance.Rappeler, t.NiveauRelance);
        }

        return aucune;
    }

    /// <summary>
    /// La tâche peut-elle être ouverte à l'équipe maintenant ? Il faut qu'elle soit à faire,
    /// non verrouillée, chez un collaborateur, et que son destinataire ne soit pas le titulaire.
    /// </summary>
    static bool PeutOuvrirAEquipe(TacheSet t) =>
        t.Statut == "AFaire" &&
        !t.AffectationFerme &&
        t.EmployeSetId is not null &&
        DestinataireTache.Lire(t.Destinataire).Genre != GenreDestinataire.Titulaire;
}
