/*
 * Turns one watcher's detection into task changes within a single AppDbContext. The pass is
 * throttled per task type through _derniereDetection, then runs the watcher. On the open rule
 * tasks of that type it closes the stale ones, lowers the counters of the ones still reported, and
 * creates tasks for new keys within the routing's limit. Every change, traces included, goes to
 * the database in the one SaveChangesAsync at the end.
 */
using DalvoNo.Models;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Modules.Taches;

public partial class MoteurTaches
{
    /// <summary>
    /// Un veilleur, une fois par <see cref="IVeilleurTaches.Cadence"/> (ou à la demande) : ses
    /// signaux deviennent des tâches de règle (clé unique parmi les ouvertes), les tâches ouvertes
    /// dont la clé n'est plus consultée se ferment quand leur type se solde seul.
    /// Moteur coupé ou type inactif : on ferme, on ne crée pas.
    /// </summary>
    private async Task DetecterEtAppliquerAsync(AppDbContext db, IVeilleurTaches v,
        Dictionary<string, TacheRoutageSet> routages, DateTime maintenant, bool forcer,
        bool creationActive, RapportPasseTaches rapport, CancellationToken ct)
    {
        // With forcer false, a type detected more recently than v.Cadence is skipped. With a
        // 10-minute cadence and a last run at 10:00, a pass at 10:07 returns here and one at 10:10
        // runs. A type with no recorded run always runs.
        if (!forcer && _derniereDetection.TryGetValue(v.Type, out DateTime derniere)
            && maintenant - derniere < v.Cadence)
            return;

        TacheRoutageSet routage = RoutagePour(routages, v.Type);
        DetectionTaches detection = await v.DetecterAsync(db, routage, maintenant, ct);
        // The time is recorded only after DetecterAsync returns, so a detection that throws keeps
        // the previous time and is tried again on the next pass.
        _derniereDetection[v.Type] = maintenant;

        TypeTache type = TypesTaches.Trouver(v.Type);
        // Only open rule tasks of this type that have a key, so hand-made or keyless tasks are
        // never closed or updated here. They are loaded with tracking, so the field changes below
        // are written by the final save.
        List<TacheSet> ouvertes = await db.Taches
            .Where(t => t.Type == v.Type && t.Origine == OriginesTache.Regle && t.Cle != null
                        && StatutsTache.Ouverts.Contains(t.Statut))
            .ToListAsync(ct);

        // ----- Ce que la base dit fait.
        if (type.FermetureAuto)
            foreach (TacheSet t in ouvertes.Where(t => !detection.ClesValides.Contains(t.Cle)))
            {
                // FermeeParLaBase tells this engine closure apart from one made by a person. The
                // trace records it with the type's closing description.
                t.Statut = StatutsTache.Faite;
                t.FermeeParLaBase = true;
                t.TermineeLe = maintenant;
                t.ModifieLe = maintenant;
                TachesService.Tracer(db, t.Id, "FermeeParLaBase", ActeurTache.Moteur,
                    DescriptionFermeture(t.Type));
                rapport.Fermees++;
            }

        // Relies on keys being unique among these open tasks, since ToDictionary throws on a
        // duplicate Cle. The ordinal comparer makes key matching case-sensitive.
        Dictionary<string, TacheSet> parCle = ouvertes
            .Where(t => detection.ClesValides.Contains(t.Cle))
            .ToDictionary(t => t.Cle, StringComparer.Ordinal);

        // ----- L'avancement des tâches déjà ouvertes.
        foreach (SignalTache s in detection.Signaux)
            if (parCle.TryGetValue(s.Cle, out TacheSet? t) && s.Compteur is decimal reste
                && t.CompteurRestant is decimal avant && reste < avant)
            {
                // The counter only goes down. A signal with an equal or higher value, or a missing
                // counter on either side, changes nothing. For example, 12 before and 8 reported
                // gives a trace of 12 → 8 followed by the unit; TrimEnd drops the trailing space
                // when the unit is empty.
                t.CompteurRestant = reste;
                t.ModifieLe = maintenant;
                TachesService.Tracer(db, t.Id, "Avancement", ActeurTache.Moteur,
                    $"{avant:0.##} → {reste:0.##} {t.UniteCompteur}".TrimEnd());
            }

        // Closing and progress above run even when creation is off or the routing is inactive;
        // only creation is gated here.
        if (creationActive && routage.Actif)
        {
            var cles = detection.Signaux.Select(s => s.Cle).ToList();
            // Keys cancelled after this moment are not recreated, so a cancelled task stays quiet
            // for SilenceApresAnnulation.
            DateTime silence = maintenant - SilenceApresAnnulation;
            // Read-only query that matches a cancelled task with the same key of any type, not
            // only v.Type.
            HashSet<string> annulees = (await db.Taches.AsNoTracking()
                    .Where(t => t.Cle != null && cles.Contains(t.Cle)
                                && t.Statut == StatutsTache.Annulee && t.TermineeLe > silence)
                    .Select(t => t.Cle!)
                    .ToListAsync(ct)).ToHashSet(StringComparer.Ordinal);

            // Free slots are MaxTachesOuvertes minus the open tasks whose key is still reported,
            // never below zero. With a limit of 5 and 3 such tasks, at most 2 are created. Stale
            // open tasks left open because the type does not close by itself are not counted.
            int places = Math.Max(0, routage.MaxTachesOuvertes - parCle.Count);
            // Fallback recipient for signals without their own: the first one listed in the
            // routing, or Equipe when that list is empty.
            string destinataireRoutage = DestinataireTache.LireListe(routage.Destinataires)
                .Select(d => d.ToString()).FirstOrDefault() ?? DestinataireTache.Equipe.ToString();

            // Highest priority first, then the oldest Depuis, so when slots run out the most
            // urgent and oldest signals are the ones kept.
            foreach (SignalTache s in detection.Signaux.OrderByDescending(s => s.Priorite).ThenBy(s => s.Depuis))
            {
                if (places == 0) break;
                // Skipped when the key is empty, already open (including a task created earlier in
                // this loop), or recently cancelled; a skipped signal uses no slot.
                if (string.IsNullOrEmpty(s.Cle) || parCle.ContainsKey(s.Cle) || annulees.Contains(s.Cle))
                    continue;

                var nt = new NouvelleTache
                {
                    Type = v.Type,
                    Cle = s.Cle,
                    Titre = s.Titre,
                    Consigne = s.Consigne,
                    Destinataire = DestinataireTache.Lire(s.Destinataire ?? destinataireRoutage),
                    Echeance = s.Echeance,
                    Priorite = s.Priorite,
                    ValidationAdmin = s.ValidationAdmin,
                    PreuveExigee = s.PreuveExigee ?? PreuvesTache.Aucune,
                    Etapes = s.Etapes?.ToList() ?? new List<string>(),
                    Origine = OriginesTache.Regle,
                    ObjetType = s.ObjetType,
                    ObjetId = s.ObjetId,
                    Compteur = s.Compteur,
                    UniteCompteur = s.Unite,
                };
                // EmployePrefereId is not part of NouvelleTache, so it is set on the built entity
                // directly.
                TacheSet t = TachesService.Construire(nt, ActeurTache.Moteur);
                t.EmployePrefereId = s.EmployePrefere;
                db.Taches.Add(t);
                // The trace text is the title alone when Depuis is default, otherwise the title
                // followed by the date in dd/MM/yyyy.
                TachesService.Tracer(db, t.Id, "Creee", ActeurTache.Moteur,
                    s.Depuis == default ? s.Titre : $"{s.Titre} — depuis le {s.Depuis:dd/MM/yyyy}");
                // Adding the new task to parCle stops a later signal with the same key from
                // creating a second task in this pass.
                parCle[s.Cle] = t;
                places--;
                rapport.Creees++;
            }
        }

        // One save for closures, progress, creations and traces. An early return at the cadence
        // check, or a cancellation thrown by an earlier await, means nothing from this pass is
        // saved by this call.
        await db.SaveChangesAsync(ct);
    }
}
