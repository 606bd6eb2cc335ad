/*
 * Keeps the regulatory schedule in EcheancesReglementaires: it seeds rows from
 * CatalogueReglementaire, rolls due dates forward when work is done, and handles add, save, delete
 * and listing for the screen. Instance methods open their own context from the injected factory
 * and dispose it before returning, while the static AssurerAsync and ReporterAsync work on a
 * context owned by the caller. ListerAsync runs AssurerAsync before each read, so missing
 * catalogue rows are seeded before they are listed. Both completion paths compute the next date
 * with EcheancesReglementaires.Suivante from the real completion date. Refusals surface as
 * TacheRefuseeException carrying a message for the user.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using System.Globalization;

namespace DalvoNo.Modules.Taches.Reglementation
{
    /// <summary>
    /// L'échéancier des obligations réglementaires : catalogue + lignes saisies.
    /// </summary>
    public class EcheancierReglementaire
    {
        /// <summary>
        /// Called once per instance method, so no tracked entity outlives a single call.
        /// </summary>
        private readonly Func<AppDbContext> _db;

        public EcheancierReglementaire(Func<AppDbContext> db) =>
            _db = db;

        /// <summary>
        /// The default factory builds a new AppDbContext on each call.
        /// </summary>
        public EcheancierReglementaire() : this(() => new AppDbContext()) { }

        /// <summary>
        /// Pose les obligations du catalogue à ajout automatique qui n'ont
        /// pas encore leur ligne (une par employé actif pour une obligation
        /// par employé). Retourne le nombre de lignes posées.
        /// </summary>
        public static async Task<int> AssurerAsync(
            AppDbContext db, DateTime maintenant,
            CancellationToken ct = default)
        {
            // Only rows with a Code count, so free entries never block seeding. Keys are compared
            // case-insensitively, so code "ab" for employee 7 blocks a catalogue "AB" for that
            // employee.
            var existantes = (await db.EcheancesReglementaires
                .AsNoTracking()
                .Where(e => e.Code != null)
                .Select(e => new { e.Code, e.EmployeSetId })
                .ToListAsync(ct))
                .Select(e => Cle(e.Code!, e.EmployeSetId))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var duesCatalogue = CatalogueReglementaire.Tous
                .Where(m => m.AjoutAutomatique)
                .ToList();
            // Loaded only if at least one auto-added template is per employee, so the
            // null-forgiving use below is reached only after the list exists.
            List<(int Id, string Nom)>? employes = null;
            if (duesCatalogue.Any(m => m.ParEmploye))
            {
                // Only active employees get new rows. Rows already present for inactive employees
                // are left untouched.
                employes = (await db.Set<EmployeSet>()
                    .AsNoTracking()
                    .Where(e => e.Actif)
                    .Select(e => new { e.Id, e.Prenom, e.Nom })
                    .ToListAsync(ct))
                    .Select(e => (e.Id, (e.Prenom + " " + e.Nom).Trim()))
                    .ToList();
            }

            var nouvelles = new List<(
                    ModeleReglementaire Modele,
                    EcheanceReglementaireSet Ligne)>();
            foreach (var m in duesCatalogue)
            {
                // A company-wide template uses a null employee in its key, so it produces at most
                // one row.
                if (!m.ParEmploye)
                {
                    if (!existantes.Contains(Cle(m.Code, null)))
                        nouvelles.Add((m, m.Construire(maintenant, null)));
                    continue;
                }
                foreach (var emp in employes!)
                    if (!existantes.Contains(Cle(m.Code, emp.Id)))
                        nouvelles.Add((m, m.Construire(
                            maintenant, emp.Id)));
            }
            // Returning early skips every save when everything is already seeded.
            if (nouvelles.Count == 0) return 0;

            // Une obligation en mode routine pose d'abord sa routine,
            // puis son échéance la référence.
            foreach (var (m, ligne) in nouvelles)
            {
                // Each routine is saved on its own so its generated Id exists before the schedule
                // row points to it. These routines are committed ahead of the final save, which is
                // why the catch block has to clean them up.
                if (m.Mode == "Routine")
                {
                    var routine = m.ConstruireRoutine(maintenant);
                    db.TachesRecurrentes.Add(routine);
                    await db.SaveChangesAsync(ct);
                    ligne.RecurrenteId = routine.Id;
                }
                db.EcheancesReglementaires.Add(ligne);
            }
            try
            {
                // All schedule rows go out in one save, so a failure leaves none of them written.
                await db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException)
            {
                // Les échéances n'ont pas été enregistrées : on retire les
                // routines déjà posées qui n'ont aucune échéance.
                db.ChangeTracker.Clear();
                // RecurrenteId was set only for routine-mode entries, so these are the routines
                // this call created.
                var orphelines = nouvelles
                    .Where(n => n.Ligne.RecurrenteId.HasValue)
                    .Select(n => n.Ligne.RecurrenteId!.Value)
                    .ToList();
                if (orphelines.Count > 0)
                {
                    // Except keeps only routine ids that no stored row references. A routine that
                    // a row in the database does point to is kept.
                    var aRetirer = orphelines
                        .Except(await db.EcheancesReglementaires
                            .AsNoTracking()
                            .Where(e => e.RecurrenteId != null &&
                                orphelines.Contains(e.RecurrenteId!.Value))
                            .Select(e => e.RecurrenteId!.Value)
                            .ToListAsync(ct))
                        .ToList();
                    // ExecuteDeleteAsync deletes directly in the database, which still works after
                    // the tracker was cleared.
                    if (aRetirer.Count > 0)
                        await db.TachesRecurrentes
                            .Where(r => aRetirer.Contains(r.Id))
                            .ExecuteDeleteAsync(ct);
                }
                // The failure is swallowed and reported as zero rows, so ListerAsync still goes on
                // to list.
                return 0;
            }
            return nouvelles.Count;
        }

        /// <summary>
        /// Builds a key from the code and the employee id, formatted in the invariant culture.
        /// Cle("A", 12) gives "A|12" and Cle("A", null) gives "A|".
        /// </summary>
        private static string Cle(string code, int? employeId) =>
            code + "|" +
            (employeId?.ToString(
                CultureInfo.InvariantCulture) ?? "");

        /// <summary>
        /// Routines liées aux obligations, indexées par identifiant.
        /// </summary>
        public async Task<Dictionary<int, TacheRecurrenteSet>> RoutinesAsync(
            IEnumerable<int> ids,
            CancellationToken ct = default)
        {
            // Distinct removes repeated ids, and an empty input never reaches the database. Ids
            // with no routine are simply missing from the result.
            var liste = ids.Distinct().ToList();
            if (liste.Count == 0)
                return new Dictionary<int, TacheRecurrenteSet>();
            await using var db = _db();
            return await db.TachesRecurrentes
                .AsNoTracking()
                .Where(r => liste.Contains(r.Id))
                .ToDictionaryAsync(r => r.Id, ct);
        }

        /// <summary>
        /// Reporte les échéances dont la tâche du moment est faite : réalisée à sa date de fin,
        /// l'échéance passe à la suivante (comme <see cref="MarquerFaitAsync"/>).
        /// </summary>
        public static async Task ReporterAsync(AppDbContext db, DateTime maintenant, CancellationToken ct = default)
        {
            // Picks tasks that are done, carry a completion date and have a key with the schedule
            // prefix.
            var faites = await db.Taches.AsNoTracking()
                .Where(t => t.Cle != null && t.Cle.StartsWith(EcheancesReglementaires.PrefixeCle)
                            && t.Statut == StatutsTache.Faite && t.TermineeLe != null)
                .Select(t => new { t.Cle, t.TermineeLe }).ToListAsync(ct);
            // Keys that IdDepuisCle cannot turn into an id come back null, and OfType drops them.
            var ids = faites.Select(f => EcheancesReglementaires.IdDepuisCle(f.Cle)).OfType<int>().ToList();
            if (ids.Count == 0) return;
            foreach (var e in await db.EcheancesReglementaires.Where(e => ids.Contains(e.Id)).ToListAsync(ct))
            {
                // The task must match the key rebuilt from the row exactly, not only by the parsed
                // id.
                var faite = faites.FirstOrDefault(f => f.Cle == EcheancesReglementaires.Cle(e));
                // Rows for which EstEcheance is false are skipped, the same rule MarquerFaitAsync
                // enforces.
                if (faite is null || !EcheancesReglementaires.EstEcheance(e)) continue;
                e.DerniereRealisation = faite.TermineeLe;
                // The next date starts from the actual completion date, not from the date that was
                // due.
                e.ProchaineEcheance = EcheancesReglementaires.Suivante(e, faite.TermineeLe!.Value);
                e.ModifieLe = maintenant;
            }
            await db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Marque une échéance comme réalisée : la prochaine échéance part
        /// de la date réelle, pas de la date théorique.
        /// </summary>
        public async Task<DateTime?> MarquerFaitAsync(int id, DateTime le)
        {
            // The row is loaded tracked, so the changes below are saved by the single
            // SaveChangesAsync.
            await using var db = _db();
            var echeance = await db.EcheancesReglementaires
                .FirstOrDefaultAsync(x => x.Id == id)
                ?? throw new TacheRefuseeException(
                    "Cette obligation n'existe plus. Rechargez l'écran.");
            if (!EcheancesReglementaires.EstEcheance(echeance))
                throw new TacheRefuseeException(
                    "Une routine se coche dans ses tâches du jour.");
            // The date is stored as given, time included.
            echeance.DerniereRealisation = le;
            echeance.ProchaineEcheance =
                EcheancesReglementaires.Suivante(echeance, le);
            echeance.ModifieLe = DateTime.Now;
            await db.SaveChangesAsync();
            // Returns the new due date so the caller can display it without reloading.
            return echeance.ProchaineEcheance;
        }

        /// <summary>Enregistre une obligation modifiée à l'écran.</summary>
        public async Task SauverAsync(EcheanceReglementaireSet echeance)
        {
            await using var db = _db();
            echeance.ModifieLe = DateTime.Now;
            // Update attaches the copy from the screen and marks every property modified, so all
            // of its columns are written.
            db.EcheancesReglementaires.Update(echeance);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Ajoute une obligation libre à l'échéancier (mode échéance).
        /// Une entrée (code, employé) déjà présente est refusée.
        /// </summary>
        public async Task<int> AjouterAsync(EcheanceReglementaireSet nouvelle)
        {
            // The label is checked first, then the numeric ranges, all before a context is opened.
            if (string.IsNullOrWhiteSpace(nouvelle.Libelle))
                throw new TacheRefuseeException(
                    "Donnez un intitulé à l'obligation.");
            Valider(nouvelle);
            await using var db = _db();
            // Only coded entries are checked for duplicates. EF Core translates an equality with a
            // null parameter as IS NULL, so two company-wide rows with the same code also clash.
            var deja = nouvelle.Code is not null && await db.EcheancesReglementaires
                .AnyAsync(e => e.Code == nouvelle.Code &&
                    e.EmployeSetId == nouvelle.EmployeSetId);
            if (deja)
                throw new TacheRefuseeException(
                    "Cette obligation est déjà dans l'échéancier — " +
                    "modifiez la ligne existante.");
            // Resetting Id to 0 lets the database generate the key. Mode is forced to "Echeance"
            // whatever the caller sent.
            nouvelle.Id = 0;
            nouvelle.Libelle = nouvelle.Libelle.Trim();
            nouvelle.Categorie = string.IsNullOrWhiteSpace(nouvelle.Categorie)
                ? "Autre" : nouvelle.Categorie.Trim();
            nouvelle.Mode = "Echeance";
            // Keeps only the date part, dropping any time of day.
            nouvelle.ProchaineEcheance = nouvelle.ProchaineEcheance?.Date;
            nouvelle.CreeLe = DateTime.Now;
            nouvelle.ModifieLe = DateTime.Now;
            db.EcheancesReglementaires.Add(nouvelle);
            await db.SaveChangesAsync();
            return nouvelle.Id;
        }

        /// <summary>
        /// Retire une obligation de l'échéancier.
        /// Une obligation du catalogue ne s'efface pas : elle se désactive.
        /// </summary>
        public async Task SupprimerAsync(int id)
        {
            await using var db = _db();
            var ligne = await db.EcheancesReglementaires
                .FirstOrDefaultAsync(x => x.Id == id);
            // An unknown id is ignored, so deleting twice does not fail.
            if (ligne is null) return;
            // A catalogue code marked AjoutAutomatique is refused because AssurerAsync would seed
            // it again on the next listing. Other codes, and rows without a code, are deleted.
            if (ligne.Code is not null &&
                CatalogueReglementaire.Trouver(ligne.Code) is { AjoutAutomatique: true })
            {
                throw new TacheRefuseeException(
                    "Une obligation du catalogue ne se supprime pas : " +
                    "décochez-la pour la désactiver.");
            }
            db.EcheancesReglementaires.Remove(ligne);
            await db.SaveChangesAsync();
        }

        private static void Valider(EcheanceReglementaireSet e)
        {
            // A periodicity of 0 or 120 months passes and 121 is refused. The reminder range works
            // the same way with 0 to 365 days.
            if (e.PeriodiciteMois is < 0 or > 120)
                throw new TacheRefuseeException("Périodicité invalide (0 à 120 mois).");
            if (e.PreavisJours is < 0 or > 365)
                throw new TacheRefuseeException(
                    "Le rappel se règle entre 0 et 365 jours avant l'échéance.");
            // The year range is checked only when a date is set.
            if (e.ProchaineEcheance is { } d && (d.Year < 2000 || d.Year > 2100))
                throw new TacheRefuseeException("Date d'échéance invalide.");
        }

        /// <summary>
        /// Obligations de l'échéancier, catalogue posé au préalable.
        /// </summary>
        public async Task<List<EcheanceReglementaireSet>>
            ListerAsync(CancellationToken ct = default)
        {
            await using var db = _db();
            // Seeding runs before every read. When seeding fails it returns 0 instead of throwing,
            // so the list is still returned.
            await AssurerAsync(db, DateTime.Now, ct);
            return await db.EcheancesReglementaires
                .AsNoTracking()
                .OrderBy(e => e.Categorie)
                .ThenBy(e => e.Libelle)
                .ThenBy(e => e.EmployeSetId)
                .ToListAsync(ct);
        }
    }
}
