using DalvoNo.Models;

namespace DalvoNo.Modules.Taches;

/// <summary>
/// Ce que le titulaire lit le soir, et ce que DalvoNo dit à qui se connecte.
///
/// Tout est écrit par le code, chaque phrase portant un chiffre vrai : un briefing fantaisiste
/// ferait perdre la confiance dans l'outil en une seule semaine. Ollama ne sert qu'à reformuler
/// le compte rendu, jamais à l'inventer.
/// </summary>
public static class CompteRenduTaches
{
    /// <summary>« 1 tâche » / « 3 tâches » : les deux cas dans une même phrase.</summary>
    public static string Pluriel(int n, string singulier, string? pluriel = null)
        => $"{n} {(n <= 1 ? singulier : pluriel ?? singulier + "s")}";

    /// <summary>
    /// Le détail des lignes : une ligne par employé (« 3/5 faites, 1 en retard, 1 bloquée »),
    /// puis les cinq tâches en retard les plus anciennes.
    /// Chaque ligne est autonome : elle se suffit à elle-même sur le téléphone du titulaire.
    /// </summary>
    public static List<string> Construire(SuiviEquipe suivi, DateTime maintenant)
    {
        var lignes = new List<string>();
        foreach (var e in suivi.Employes.Where(e => e.PrevuesAujourdhui + e.Ouvertes + e.FaitesAujourdhui > 0))
        {
            // The denominator is at least the number done, so an extra task done does not show as
            // "4/3".
            var morceaux = new List<string> { $"{e.FaitesAujourdhui}/{Math.Max(e.PrevuesAujourdhui, e.FaitesAujourdhui)} faites" };
            if (e.EnRetard > 0) morceaux.Add($"{e.EnRetard} en retard");
            if (e.Bloquees > 0) morceaux.Add(Pluriel(e.Bloquees, "bloquée"));
            if (e.AValider > 0) morceaux.Add($"{e.AValider} à valider");
            // Only the row with no employee id, the shared pool, reports open tasks that nobody
            // has taken.
            if (e.EmployeId is null && e.Ouvertes > 0) morceaux.Add($"{e.Ouvertes} sans preneur");
            lignes.Add($"• {e.Nom} : {string.Join(", ", morceaux)}");
        }
        var enRetard = suivi.Taches.Where(t => t.EnRetard)
            .OrderBy(t => t.Echeance).Take(5).ToList();
        if (enRetard.Count > 0)
        {
            lignes.Add("En retard :");
            lignes.AddRange(enRetard.Select(t =>
                $"  – {t.Titre} ({t.EmployeNom ?? t.DestinataireLibelle}, échéance {t.Echeance:dd/MM HH:mm})"));
        }
        return lignes;
    }

    /// <summary>
    /// Le briefing de connexion : ce que l'employé doit savoir, dans l'ordre dans lequel il doit
    /// le faire. Avec les lignes « à prendre » séparées — pour un agent, une tâche commune est une
    /// tâche *possible*, pas une tâche à lui.
    /// </summary>
    public static string Briefing(string? prenom, IReadOnlyCollection<TacheLigne> taches,
        DateTime maintenant, bool suggererDebut = true)
    {
        // Before 12:00 says Bonjour, before 18:00 says Bon après-midi, and after that Bonsoir.
        var salut = maintenant.Hour < 12 ? "Bonjour" : maintenant.Hour < 18 ? "Bon après-midi" : "Bonsoir";
        var nom = string.IsNullOrWhiteSpace(prenom) ? "" : " " + prenom.Trim();
        // Tasks open for anyone to take are counted apart and never added to "pour vous".
        var pour = taches.Where(t => !t.APrendre).ToList();
        var prendre = taches.Count(t => t.APrendre);
        if (pour.Count == 0 && prendre == 0)
            return $"{salut}{nom} ! Aucune tâche en attente pour l'instant.";

        var morceaux = new List<string>();
        if (pour.Count > 0) morceaux.Add(Pluriel(pour.Count, "tâche") + " pour vous");
        var urgentes = pour.Count(t => t.Priorite >= 2);
        if (urgentes > 0) morceaux.Add("dont " + Pluriel(urgentes, "urgente"));
        var retard = pour.Count(t => t.EnRetard);
        // "dont" appears only once: if urgent tasks were already mentioned, the late count follows
        // without it.
        if (retard > 0) morceaux.Add($"{(urgentes > 0 ? "" : "dont ")}{retard} en retard");
        if (prendre > 0) morceaux.Add($"{prendre} à prendre par l'équipe");

        // La première ligne est ce par quoi on commence. On saute les tâches à valider ou
        // bloquées : on ne lui dit pas « commencez par » un mouvement qu'il ne peut pas faire.
        var debut = suggererDebut
            ? pour.FirstOrDefault(t => t.Statut != "AValider" && t.Statut != "Bloquee")
            : null;
        // No suggestion is made when every personal task is awaiting approval or blocked, or when
        // the caller turns it off.
        var suite = debut is null ? "" : $" Commencez par : « {debut.Titre} ».";
        return $"{salut}{nom} ! {string.Join(", ", morceaux)}.{suite}";
    }
}
