using DalvoNo.Models;

namespace DalvoNo.Modules.Taches;

/// <summary>
/// Le pourcentage d'avancement d'une tâche, sans événement stocké :
/// 100 si faite ou à valider, 0 si annulée, sinon <c>checklist cochée/total</c> ; puis compteur
/// <c>1 − restant/initial</c> ; puis <c>En cours ou bloquée ⇒ 50</c> ; puis 0.
/// </summary>
public static class AvancementTache
{
    public static int Pourcentage(TacheSet t, int etapesTotal, int etapesCochees)
    {
        // Done or awaiting approval counts as complete before any checklist is looked at.
        if (t.Statut == "Faite" || t.Statut == "AValider") return 100;
        if (t.Statut == "Annulee") return 0;
        if (etapesTotal > 0)
            return (int)Math.Round(100.0 * Math.Clamp(etapesCochees, 0, etapesTotal) / etapesTotal);
        if (t.CompteurInitial is > 0 && t.CompteurRestant is { } restant)
        {
            // The counter can overshoot, but progress stays between 0 and 100. Initial 10,
            // remaining 4 gives 60.
            var faits = Math.Clamp(t.CompteurInitial.Value - restant, 0m, t.CompteurInitial.Value);
            return (int)Math.Round(100m * faits / t.CompteurInitial.Value);
        }
        // With nothing measurable, a task that was started shows 50 so it stands apart from one
        // never touched.
        return t.Statut is "EnCours" or "Bloquee" ? 50 : 0;
    }

    /// <summary>
    /// Pourquoi « Enregistrer et clôturer » refuse — l'explication est dite à l'employé.
    /// Null si rien ne s'oppose à la clôture.
    /// </summary>
    public static string? RaisonRefusCloture(TacheSet t, int etapesTotal, int etapesCochees,
        bool aCommentaire, bool aPhoto, bool aNoteVocale)
    {
        if (t.Statut is not ("AFaire" or "EnCours"))
            return t.Statut == "Bloquee"
                ? "La tâche est bloquée : attendez la décision du titulaire."
                : "Cette tâche n'est plus en cours.";
        // Tasks created by a rule whose type closes on its own cannot be closed by hand.
        if (TypesTaches.Trouver(t.Type).FermetureAuto && t.Origine == "Regle")
            return "Cette tâche se fermera d'elle-même dès que le logiciel constatera que c'est fait.";
        // The checklist is checked before the proof, so the employee hears about unchecked steps
        // first.
        if (etapesTotal > 0 && etapesCochees < etapesTotal)
            return $"Il reste {CompteRenduTaches.Pluriel(etapesTotal - etapesCochees, "étape")} à cocher.";
        return t.PreuveExigee switch
        {
            "Commentaire" when !aCommentaire => "Le titulaire demande un commentaire pour clore cette tâche.",
            "Photo" when !aPhoto => "Le titulaire demande une photo pour clore cette tâche.",
            "NoteVocale" when !aNoteVocale => "Le titulaire demande une note vocale pour clore cette tâche.",
            _ => null
        };
    }

    /// <summary>En retard = l’échéance passée alors que la tâche est encore à faire.</summary>
    public static bool EstEnRetard(TacheSet t, DateTime maintenant)
    {
        // A blocked task is never late, since the titulaire holds the decision.
        if (!StatutsTache.EstOuvert(t.Statut) || t.Statut == "Bloquee" || t.Echeance is not { } echeance)
            return false;
        if (t.Statut == "AValider" && t.TermineeLe is { } terminee)
            return terminee > echeance;   // en retard si terminée après l'échéance
        return echeance < maintenant;
    }

    /// <summary>Une note peut être programmée : invisible tant que ce jour n'est pas venu.</summary>
    public static bool EstVisible(TacheSet t, DateTime maintenant) => t.ProgrammeeLe <= maintenant;
}
