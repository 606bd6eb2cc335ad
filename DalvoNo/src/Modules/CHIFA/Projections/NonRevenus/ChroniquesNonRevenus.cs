/*
 * Finds chronic patients whose coverage ended at least the tolerance ago. Calculer drops
 * implausible lines, groups the rest by insured number and rank, and uses Traitement to compute
 * each molecule's end of coverage. For each late patient it takes the latest known passage, notes
 * a later visit by another family member, and reads the prescriber from the newest line.
 */
namespace DalvoNo.Modules.CHIFA.Projections.NonRevenus;

public static class ChroniquesNonRevenus
{
    public const int ToleranceJours = 7;

    /// <summary>
    /// Au-delà de cette durée, une ligne de délivrance n’est pas crédible et reste hors du calcul
    /// de fin de couverture.
    /// </summary>
    public const int DureeMaxCredibleJours = 180;

    public static List<PatientNonRevenu> Calculer(
        IEnumerable<DelivranceChronique> delivrances,
        IReadOnlyDictionary<(string NumAssure, string Rang), DateTime> passages,
        DateTime aujourdhui,
        int toleranceJours = ToleranceJours)
    {
        var auj = aujourdhui.Date;

        // Les passages de chaque famille, tous ayants droit confondus. La pharmacienne
        // voit ainsi qu'un proche a été servi alors que le malade chronique manque à l'appel.
        var passagesFamille = passages
            .GroupBy(p => p.Key.NumAssure)
            .ToDictionary(
                g => g.Key,
                g => g.Select(p => (p.Key.Rang, Date: p.Value.Date)).ToList());

        var resultats = new List<PatientNonRevenu>();

        // Lines longer than DureeMaxCredibleJours are dropped before grouping, so a patient whose
        // every line is too long never appears.
        foreach (var patient in delivrances.Where(d => d.Duree <= DureeMaxCredibleJours)
                     .GroupBy(d => (d.NumAssure, d.Rang)))
        {
            var derniereDate = patient.Max(d => d.Date.Date);

            // Les traitements encore en cours à la dernière prise.
            var traitements = patient
                .GroupBy(d => d.Molecule)
                .Select(g => Traitement(g.Key, g.ToList()))
                .Where(t => t.Fin >= derniereDate)
                .OrderBy(t => t.Fin)
                .ThenBy(t => t.Produit, StringComparer.Ordinal)
                .ToList();

            var finCouverture = traitements.Max(t => t.Fin);
            // Whole days since coverage ended: with a tolerance of 7, an end 10 days ago gives 10
            // and is kept, while an end 6 days ago is skipped.
            var retard = (int)(auj - finCouverture).TotalDays;
            if (retard < toleranceJours)
            {
                continue;
            }

            var cle = (patient.Key.NumAssure, patient.Key.Rang);
            var passage = derniereDate;
            // The last passage is the later of the last delivery date and the passage recorded for
            // this exact insured number and rank.
            if (passages.TryGetValue(cle, out var ce) && ce.Date > passage)
            {
                passage = ce.Date;
            }

            DateTime? passageFamille = null;
            if (passagesFamille.TryGetValue(patient.Key.NumAssure, out var membres))
            {
                // Only other members seen strictly after the patient's own last passage count, so
                // a family visit older than the patient's is not reported.
                var autres = membres.Where(m => m.Rang != patient.Key.Rang && m.Date > passage).ToList();
                if (autres.Count > 0)
                {
                    passageFamille = autres.Max(m => m.Date);
                }
            }

            // The newest line supplies the prescriber and speciality code; ties are broken by
            // ordinal CodeCnas so the choice does not depend on input order.
            var derniere = patient.OrderByDescending(d => d.Date).ThenBy(d => d.CodeCnas, StringComparer.Ordinal).First();

            resultats.Add(new PatientNonRevenu
            {
                NumAssure = patient.Key.NumAssure,
                Rang = patient.Key.Rang,
                Traitements = traitements,
                FinCouverture = finCouverture,
                JoursRetard = retard,
                DernierPassage = passage,
                JoursSansNouvelles = (int)(auj - passage).TotalDays,
                PassageFamille = passageFamille,
                Situation = passage >= finCouverture ? SituationChronique.RevenuSansRenouveler : SituationChronique.PasRevenu,
                NbDelivrances = patient.Select(d => d.Date.Date).Distinct().Count(),
                PremiereDelivrance = patient.Min(d => d.Date.Date),
                Prescripteur = derniere.Prescripteur?.Trim(),
                CodeSpecialite = derniere.CodeSp?.Trim()
            });
        }

        // Least late first; insured number then rank, compared ordinally, make the order
        // repeatable.
        return resultats
            .OrderBy(p => p.JoursRetard)
            .ThenBy(p => p.NumAssure, StringComparer.Ordinal)
            .ThenBy(p => p.Rang, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The end is the latest date plus duration over the molecule's lines, the take is the newest
    /// line reaching that end, and all lines of that day are merged. Example: day 0 for 30 days and
    /// day 20 for 10 days both end on day 30, so the take is day 20 with a duration of 10.
    /// </summary>
    private static TraitementChronique Traitement(string molecule, List<DelivranceChronique> lignes)
    {
        var fin = lignes.Max(d => d.Date.Date.AddDays(d.Duree));
        var date = lignes.Where(d => d.Date.Date.AddDays(d.Duree) == fin).Max(d => d.Date.Date);
        var aLaPrise = lignes.Where(d => d.Date.Date == date).ToList();
        return new TraitementChronique(
            molecule,
            string.Join(" + ", aLaPrise.Select(d => d.Produit).Distinct()),
            date,
            (int)(fin - date).TotalDays,
            fin,
            aLaPrise.Sum(d => d.Qte),
            aLaPrise.Sum(d => d.Montant),
            lignes.Select(d => d.Date.Date).Distinct().Count());
    }
}
