namespace DalvoNo.Modules.Taches;

/// <summary>Le regroupement du fil d'activité, depuis les lignes déjà chargées.</summary>
public static class FilActivite {
    /// <summary>Réduit chaque série de relances d'un même auteur à une ligne, datée de son premier à son dernier geste.</summary>
    public static List<EvenementLigne> Regrouper(IEnumerable<EvenementLigne> recentsDabord) {
        // Series are found the same way as in RegrouperRelances, by adjacent same-author
        // reminders, but the reminders may span several tasks.
        var liste = recentsDabord.ToList();
        var res = new List<EvenementLigne>();
        for (int i = 0; i < liste.Count; i++) {
            var e = liste[i];
            int j = i;
            if (e.Type == "Relancee")
                while (j + 1 < liste.Count && liste[j + 1].Type == "Relancee" && liste[j + 1].Auteur == e.Auteur)
                    j++;
            if (j == i) { res.Add(e); continue; }
            // Min and Max are used for the bounds, so Le and Jusqua hold the earliest and latest
            // times whatever the order of the list.
            var serie = liste.GetRange(i, j - i + 1);
            // Une série peut toucher plusieurs tâches : leurs titres sont tous repris.
            var titres = serie.Select(x => x.TacheTitre).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
            // Id, TacheId and the first title come from the first entry of the series; with five
            // reminders on two tasks, TachesDistinctes is 2 and the line reads "a relancé 2
            // tâches".
            res.Add(new EvenementLigne {
                Id = e.Id, TacheId = e.TacheId, Type = e.Type, Auteur = e.Auteur,
                Le = serie.Min(x => x.Le), Jusqua = serie.Max(x => x.Le),
                Repetitions = serie.Count, TachesDistinctes = serie.Select(x => x.TacheId).Distinct().Count(),
                TacheTitre = string.Join(" · ", titres), VousEtesLeTitulaire = e.VousEtesLeTitulaire, DansLeFil = true,
            });
            i = j;
        }
        return res;
    }
}
