using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Taches.Reglementation.Documents;

namespace DalvoNo.Modules.Taches.Reglementation;

/// <summary>
/// Fabrique la liste des <see cref="SignalTache"/> réglementaires encore ouverts : une tâche par
/// échéance active et datée arrivée dans sa période de préavis.
/// </summary>
public sealed class VeilleurEcheances : IVeilleurTaches
{
    public string Type => "EcheanceReglementaire";

    /// <summary>
    /// Polled every five minutes.
    /// </summary>
    public TimeSpan Cadence => TimeSpan.FromMinutes(5);

    public async Task<DetectionTaches> DetecterAsync(AppDbContext db, TacheRoutageSet routage, DateTime maintenant,
        CancellationToken ct)
    {
        var détection = new DetectionTaches();

        var échéances = await db.EcheancesReglementaires.AsNoTracking()
            .Where(e => e.Actif && e.Mode == EcheancesReglementaires.ModeEcheance)
            .ToListAsync(ct);
        if (échéances.Count == 0) return détection;

        // Les noms d'employés, pour les échéances nominatives.
        var noms = await db.Set<EmployeSet>().AsNoTracking()
            .Where(e => e.Actif)
            .Select(e => new { e.Id, e.Prenom, e.Nom })
            .ToListAsync(ct);
        // Trim keeps the name clean when the first or last name is empty; duplicate Ids would make
        // ToDictionary throw.
        var nomParId = noms.ToDictionary(e => e.Id, e => (e.Prenom + " " + e.Nom).Trim());

        foreach (var échéance in échéances)
        {
            string? employe = null;
            // A deadline tied to an employee who is missing from the active list is skipped
            // entirely: no signal and no valid key, so no task is raised for it.
            if (échéance.EmployeSetId is { } ei && !nomParId.TryGetValue(ei, out employe)) continue; // employé disparu ou inactif

            // Undated deadlines are skipped before their key is added, so this watcher never
            // treats them as valid.
            if (échéance.ProchaineEcheance is not { } à) continue; // sans date : listée par le veilleur « à renseigner »
            var cle = EcheancesReglementaires.Cle(échéance);
            // The key is recorded before the due check, so a dated deadline that is not yet due
            // still counts as valid.
            détection.ClesValides.Add(cle);
            if (!EcheancesReglementaires.EstDue(échéance, maintenant)) continue;

            // The deadline code doubles as the sheet code, so the task only points to a sheet when
            // one exists for it.
            var aUneFiche = DocumentsReglementaires.Existe(échéance.Code);

            détection.Signaux.Add(new SignalTache
            {
                Cle = cle,
                Titre = EcheancesReglementaires.Titre(échéance, employe),
                Consigne = EcheancesReglementaires.Consigne(échéance),
                // Code d'échéance = code de fiche.
                ObjetType = aUneFiche ? "Fiche" : null,
                ObjetId = aUneFiche ? échéance.Code : null,
                Priorite = EcheancesReglementaires.Priorite(échéance, maintenant),
                // À traiter le jour même, avant 18 h.
                Echeance = à.Date.AddHours(18),
                Depuis = à,
                Destinataire = échéance.Destinataire,
                ValidationAdmin = échéance.ValidationAdmin,
                PreuveExigee = échéance.PreuveExigee,
                Etapes = RecurrencesTaches.Etapes(échéance.Etapes)
            });
        }

        return détection;
    }
}
