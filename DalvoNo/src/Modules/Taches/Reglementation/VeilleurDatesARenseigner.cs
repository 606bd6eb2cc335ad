using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Taches.Reglementation;

/// <summary>
/// Une obligation activée sans date d'échéance n'alerte jamais personne : on le signale, pour que
/// le pharmacien sache ce qui lui manque.
///
/// Les obligations propres à un employé ne sont comptées que si l'employé est encore actif.
/// </summary>
public sealed class VeilleurDatesARenseigner : VeilleurGroupe
{
    public override string Type => "ReglementationARenseigner";
    public override TimeSpan Cadence => TimeSpan.FromMinutes(5);

    /// <summary>
    /// Fixed key, so all missing dates share one task.
    /// </summary>
    protected override string CleGroupe => "regl:a-renseigner";

    protected override async Task<(int, List<string>)> CompterAsync(AppDbContext db,
        TacheRoutageSet routage, DateTime maintenant, CancellationToken ct)
    {
        var échéances = await db.EcheancesReglementaires.AsNoTracking()
            .Where(e => e.Actif && e.Mode == EcheancesReglementaires.ModeEcheance
                && e.ProchaineEcheance == null)
            .Select(e => new { e.Libelle, e.EmployeSetId })
            .ToListAsync(ct);
        // Returns early without querying employees when nothing is missing.
        if (échéances.Count == 0) return (0, new List<string>());

        var nomParId = await db.Set<EmployeSet>().AsNoTracking()
            .Where(e => e.Actif)
            .Select(e => new { e.Id, e.Prenom, e.Nom })
            .ToDictionaryAsync(e => e.Id, e => (e.Prenom + " " + e.Nom).Trim(), ct);

        var exemples = new List<string>();
        foreach (var e in échéances)
        {
            // Employee-specific lines only count while the employee is active, so N can be lower
            // than the number of rows read.
            if (e.EmployeSetId is { } id)
            {
                if (nomParId.TryGetValue(id, out var nom)) exemples.Add(e.Libelle + " — " + nom);
                continue; // employé disparu ou inactif : son échéance ne concerne plus personne
            }
            exemples.Add(e.Libelle);
        }
        // The count covers every kept line, while only the first eight in current-culture order
        // are returned as examples, e.g. 12 lines give N = 12 and 8 examples.
        return (exemples.Count, exemples.OrderBy(x => x, StringComparer.CurrentCulture).Take(8).ToList());
    }

    /// <summary>
    /// A single grouped signal under a fixed key, whatever the count; the unit switches between
    /// singular and plural at n == 1.
    /// </summary>
    protected override SignalTache Signal(int n, string exemples, TacheRoutageSet routage, DateTime maintenant) => new()
    {
        Cle = CleGroupe,
        Titre = $"Échéancier réglementaire : {CompteRenduTaches.Pluriel(n, "date")} à renseigner",
        Consigne = "Saisir la date de la prochaine échéance de chaque obligation (Employés ▸ Tâches de "
            + "l'officine ▸ Réglementation) : sans date, DalvoNo ne peut pas la rappeler. Une obligation "
            + "qui ne concerne pas l'officine se décoche." + exemples,
        ObjetType = "Reglementation",
        Priorite = PrioriteTache.Normale,
        Compteur = n,
        Unite = n == 1 ? "date" : "dates",
        Depuis = maintenant
    };
}
