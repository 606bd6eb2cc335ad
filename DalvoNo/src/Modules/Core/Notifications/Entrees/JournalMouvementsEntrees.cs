/*
 * Watches database writes and turns changes to supplier-entry headers and lines into one delayed
 * Telegram summary per entry. Before a save, `Capturer`/`CapturerAsync` read the cached settings,
 * and `Noter` records each touched entry entity with its state and original values. It returns a
 * callback to run after the save. That callback files each change into a per-entry `DossierEntree`
 * in a static dictionary under a lock, then starts a delayed send per entry. Only a task that
 * finds the dossier quiet for `Delai` removes it, composes the message and queues it through
 * `PharmacistNotifier`.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Dtos.Entrees;

namespace DalvoNo.Modules.Core.Notifications.Entrees;

/// <summary>
/// Journal des mouvements d'entrée : son réglage (AlertesMouvementsEntrees, ligne 1) est gardé en
/// cache jusqu'à <see cref="Invalider"/>.
/// </summary>
public sealed class JournalMouvementsEntrees : IObservateurEcritures
{
    /// <summary>
    /// This field is static, so all instances share it. Null means the next read queries the
    /// database.
    /// </summary>
    private static AlerteMouvementsEntreesSet? _reglage;

    /// <summary>Un message par entrée, envoyé 1 min 30 après la dernière saisie.</summary>
    public static TimeSpan Delai { get; set; } = TimeSpan.FromSeconds(90);

    /// <summary>
    /// The dictionary is keyed by entry id and holds pending changes until a delayed task claims
    /// them. Every access is under `lock (Dossiers)`.
    /// </summary>
    private static readonly Dictionary<int, DossierEntree> Dossiers = new();

    /// <summary>La prochaine lecture du réglage interroge la base.</summary>
    public static void Invalider() => _reglage = null;

    /// <summary>
    /// `??=` also caches the fallback `new()` when no row with `IdUnique` exists. A missing row is
    /// therefore not queried again until `Invalider` is called.
    /// </summary>
    private static AlerteMouvementsEntreesSet Reglage(AppDbContext db) => _reglage ??=
        db.AlertesMouvementsEntrees.AsNoTracking().FirstOrDefault(a => a.Id == AlerteMouvementsEntreesSet.IdUnique) ?? new();

    /// <summary>
    /// This is the synchronous path. It uses `Reglage` and then shares `Noter` with the async path.
    /// </summary>
    public Action? Capturer(AppDbContext context) => Noter(Reglage(context), context);

    /// <summary>
    /// This does the same as `Reglage`, but asynchronously and honouring the cancellation token.
    /// </summary>
    public async Task<Action?> CapturerAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        _reglage ??= await context.AlertesMouvementsEntrees.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == AlerteMouvementsEntreesSet.IdUnique, cancellationToken) ?? new();
        return Noter(_reglage, context);
    }

    /// <summary>
    /// Avant l'enregistrement : l'état et l'« avant » de chaque en-tête ou ligne d'entrée touché ;
    /// après : les ids (connus seulement alors), l'« après », puis l'envoi différé.
    /// </summary>
    private static Action? Noter(AlerteMouvementsEntreesSet reglage, AppDbContext context)
    {
        // Returning null, here or when nothing relevant changed, means the caller gets no
        // after-save callback.
        if (!reglage.Actif || !reglage.ParTelegram) return null;
        var maintenant = DateTime.Now;
        var notes = new List<(object Entite, EntityState Etat, IReadOnlyList<Champ> Champs, Dictionary<string, object?>? Avant)>();
        foreach (var e in context.ChangeTracker.Entries())
        {
            // A header's field list depends on its runtime type, which is why `GetType()` is
            // passed. Line types use fixed lists.
            IReadOnlyList<Champ>? champs = e.Entity switch
            {
                EntreeSet x => ChampsEntrees.Entete(x.GetType()),
                LigneEntreeSet => ChampsEntrees.LigneEntree,
                LigneAvoirSet => ChampsEntrees.LigneAvoir,
                _ => null,
            };
            // Unchanged or detached entries, and types other than headers and lines, are skipped.
            if (champs == null || e.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted)) continue;
            // An added entity has no prior values, so its "before" is null. Modified and deleted
            // ones snapshot `OriginalValues`.
            notes.Add((e.Entity, e.State, champs,
                e.State == EntityState.Added ? null : ChampsEntrees.Instantane(e.OriginalValues.ToObject(), champs)));
        }
        if (notes.Count == 0) return null;

        // The callback reads each entity's current values and ids, which makes it meaningful only
        // after the save, once generated ids exist.
        return () =>
        {
            var entrees = new HashSet<int>();
            lock (Dossiers)
                foreach (var (entite, etat, champs, avant) in notes)
                {
                    (int Entree, int Id, NatureLigne? Nature) cle = entite switch
                    {
                        LigneEntreeSet l => (l.EntreeId, l.Id, NatureLigne.LigneEntree),
                        LigneAvoirSet l => (l.EntreeAvoirSetId, l.Id, NatureLigne.LigneAvoir),
                        _ => (((EntreeSet)entite).Id, 0, null),
                    };
                    // A dossier is created on the first change to an entry and stamped with the
                    // capture time, not the time the callback runs.
                    if (!Dossiers.TryGetValue(cle.Entree, out var d))
                        Dossiers[cle.Entree] = d = new DossierEntree(cle.Entree, maintenant);
                    // A deleted row has no "after" snapshot.
                    var apres = etat == EntityState.Deleted ? null : ChampsEntrees.Instantane(entite, champs);
                    var type = entite.GetType();
                    // A null `Nature` marks a header, keyed as (entry id, 0). Lines carry
                    // `LigneEntree` or `LigneAvoir` with their own id, under their parent entry's
                    // id.
                    if (cle.Nature is not { } n)
                    {
                        if (etat == EntityState.Added) d.EnteteAjoutee(type, apres!, maintenant);
                        else if (etat == EntityState.Modified) d.EnteteModifiee(type, avant!, apres!, maintenant);
                        else d.EnteteSupprimee(type, avant, maintenant);
                    }
                    else if (etat == EntityState.Added) d.LigneAjoutee(n, cle.Id, apres!, maintenant);
                    else if (etat == EntityState.Modified) d.LigneModifiee(n, cle.Id, avant!, apres!, maintenant);
                    else d.LigneSupprimee(n, cle.Id, avant, maintenant);
                    // The set makes an entry touched by several rows in one save start only one
                    // delayed task for that save.
                    entrees.Add(cle.Entree);
                }
            // Each save starts fresh tasks. Older tasks for the same entry later exit at the quiet
            // check.
            foreach (var entreeId in entrees)
                _ = EnvoyerApresDelaiAsync(entreeId);
        };
    }

    /// <summary>
    /// Chaque enregistrement relance l'attente : seul le dernier, resté calme pendant
    /// <see cref="Delai"/>, compose et met en file le message Telegram de l'entrée.
    /// </summary>
    private static async Task EnvoyerApresDelaiAsync(int entreeId)
    {
        // Every task waits the full `Delai` before looking at the dossier.
        await Task.Delay(Delai);
        DossierEntree? dossier;
        lock (Dossiers)
        {
            // A task returns if the dossier is gone or its `Dernier` is less than `Delai` old.
            // With `Delai` at 90 s, a task that wakes when `Dernier` is 30 s old leaves the
            // dossier for a later task. One that wakes at 90 s or more removes it inside the lock,
            // so only one task can claim it.
            if (!Dossiers.TryGetValue(entreeId, out dossier) || DateTime.Now - dossier.Dernier < Delai) return;
            Dossiers.Remove(entreeId);
        }
        try
        {
            // The task opens its own context for reading the header and resolving names.
            await using var db = new AppDbContext();
            var reglage = Reglage(db);
            var entete = await db.Set<EntreeSet>().AsNoTracking().FirstOrDefaultAsync(e => e.Id == entreeId);
            // The type comes from the dossier's recorded type if present, else the stored header's
            // runtime type, else `EntreeSet`.
            var type = dossier.TypeEntete ?? entete?.GetType() ?? typeof(EntreeSet);
            // `TypesSuivis` is a semicolon list with empties and spaces removed, so "A; B;;" gives
            // ["A","B"]. An empty list follows every type.
            var suivis = (reglage.TypesSuivis ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // `&&` binds tighter than `||`. Sending is abandoned when the setting is inactive, or
            // when a non-empty list lacks the nature key (compared ignoring case).
            if (!reglage.Actif || suivis.Length > 0 && !suivis.Contains(ChampsEntrees.NatureDe(type).Cle, StringComparer.OrdinalIgnoreCase))
                return;
            // When the header no longer exists, the message is composed with an empty context.
            var contexte = entete == null ? new Dictionary<string, object?>() : ChampsEntrees.Instantane(entete, ChampsEntrees.Entete(type));
            // `Nommer` is handed over so foreign-key values in the message can be shown as names
            // through the same context.
            var message = MessageMouvementEntree.Composer(dossier, type, contexte, (format, valeur) => Nommer(db, format, valeur!)!);
            if (message != null)
                await new PharmacistNotifier().EnvoyerLotAsync(message.Entete, message.Lignes, nameof(TypeRegleNotification.MouvementEntree));
        }
        catch (Exception) { }
    }

    /// <summary>Nom affiché d'une valeur FK (<see cref="FormatChamp"/>) ; null si introuvable.</summary>
    private static string? Nommer(AppDbContext db, FormatChamp format, object id) => format switch
    {
        FormatChamp.Client or FormatChamp.Employe => db.Set<ClientSet>().Find(id)?.ToString(),
        FormatChamp.Depot => db.Set<DepotSet>().Find(id)?.Designation,
        FormatChamp.Fournisseur => db.Set<FournisseurSet>().Find(id)?.Nom,
        FormatChamp.Inventaire => db.Set<InventairesSet>().Find(id) is { } i ? $"n° {i.Id} du {i.DateOuverture:dd/MM/yyyy}" : null,
        FormatChamp.LotEntree => db.Set<LigneEntreeSet>().Where(l => l.Id == (int)id)
            .Select(l => l.Produit.NomCommercial + " · lot " + l.Lot).FirstOrDefault(),
        FormatChamp.Pharmacie => db.Set<PharmaciePartenaireSet>().Find(id)?.Nom,
        FormatChamp.Produit => db.Set<ProduitSet>().Find(id)?.NomCommercial,
        _ => id.ToString(),
    };
}
