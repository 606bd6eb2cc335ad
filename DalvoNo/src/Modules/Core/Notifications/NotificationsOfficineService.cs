using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Surveillance;

namespace DalvoNo.Modules.Core.Notifications;

/// <summary>
/// Moteur des notifications de l'officine — côté poste caisse. Il
/// <b>applique les règles</b> paramétrées (table <c>notification_regles</c>)
/// et route chaque événement vers sa destination : Telegram et/ou la cloche
/// du portail (outbox push).
///
/// <para>Les règles sont relues depuis la base (cache 60 s, invalidable via
/// <see cref="Invalider"/>).</para>
///
/// <para>Anti-doublon :
/// <c>notification_telegram_cles</c> pour Telegram et
/// <c>notification_push_outbox</c> pour la cloche (type + clé d'unicité).
/// Telegram et push sont traités indépendamment.
/// Best-effort, silencieux en cas de panne.</para>
/// </summary>
public class NotificationsOfficineService
{
    /// <summary>Fraîcheur du cache des règles : au-delà, relecture depuis la
    /// base.</summary>
    private static readonly TimeSpan FraicheurCache = TimeSpan.FromMinutes(1);

    /// <summary>Types qui n'ont aucun sens sans cible : une règle de ce type
    /// sans aucune cible ne s'applique jamais.</summary>
    public static readonly IReadOnlyCollection<TypeRegleNotification> TypesExigeantUneCible =
        new HashSet<TypeRegleNotification> { TypeRegleNotification.StockSeuil };

    /// <summary>Types dont le canal <b>Telegram</b>, pour une règle sans cible,
    /// n'est pas émis à l'instant de l'événement : les lignes sont mises en
    /// file pour un récapitulatif horaire. Le push n'est pas concerné.
    /// </summary>
    public static readonly IReadOnlyCollection<TypeRegleNotification> TypesARecapitulatifHoraire =
        new HashSet<TypeRegleNotification>
        {
            TypeRegleNotification.MouvementProduit,
        };

    /// <summary>Rétention des entrées Telegram (30 jours) — au-delà un rejeu
    /// du même événement est improbable.</summary>
    private static readonly TimeSpan RetentionCles = TimeSpan.FromDays(30);
    /// <summary>
    /// Static like the timestamp below: the purge interval applies per process, not per service
    /// instance.
    /// </summary>
    private static readonly TimeSpan IntervallePurgeCles = TimeSpan.FromHours(1);
    private static DateTime _dernierePurgeCles = DateTime.MinValue;

    private readonly PharmacistNotifier _telegram;
    /// <summary>
    /// A single slot, so only one database reload of the rules runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _verrou = new(1, 1);
    private List<NotificationRegleSet>? _cache;
    private DateTime _cacheLuLe;

    /// <summary>Élément d'un lot à notifier. Consommé par
    /// <see cref="DeclencherLotAsync"/> et
    /// <see cref="DeclencherLotTelegramAsync"/>.</summary>
    public sealed class ElementAlerte
    {
        /// <summary>Ligne lisible de l'élément.</summary>
        public string Ligne { get; set; }

        /// <summary>Clé d'unicité du <b>même</b> événement (rejeu compris).</summary>
        public string CleUnicite { get; set; }

        /// <summary>Clé de ciblage de la ligne — dans un lot multi-cibles,
        /// chaque ligne porte la sienne puisque les cibles peuvent différer.</summary>
        public string? CleCible { get; set; }

        /// <summary>Charge utile structurée du push (optionnelle — par défaut
        /// la ligne texte).</summary>
        public object? DonneesPush { get; set; }
    }

    /// <summary>Résultat d'une réservation de clés Telegram dans
    /// <c>notification_telegram_cles</c> : seules les clés
    /// <b>nouvellement insérées</b> sont autorisées.</summary>
    public readonly struct ClesReservees
    {
        /// <summary>
        /// A default(ClesReservees) holds null here, so it allows only blank keys.
        /// </summary>
        private readonly HashSet<string>? _neuves;
        internal ClesReservees(HashSet<string> neuves) => _neuves = neuves;
        /// <summary>Une clé vide est toujours autorisée (pas de
        /// déduplication). Sinon la clé est autorisée si et seulement si elle
        /// vient d'être réservée.</summary>
        public bool Autorise(string? cle) =>
            string.IsNullOrWhiteSpace(cle) || _neuves != null && _neuves.Contains(cle);
    }

    public NotificationsOfficineService(PharmacistNotifier telegram)
    {
        _telegram = telegram;
    }

    /// <summary>Nom du type d'événement transmis au portail. Inconnu : le nom
    /// C# est transmis inchangé.</summary>
    private static string TypePortail(TypeRegleNotification type) => type switch
    {
        TypeRegleNotification.ClotureCaisse        => "SessionCloturee",
        TypeRegleNotification.InstanceCreee        => "InstanceCreee",
        TypeRegleNotification.StockSeuil           => "StockSeuilAtteint",
        TypeRegleNotification.MouvementProduit     => "MouvementProduit",
        TypeRegleNotification.CarteChifaAssure     => "CarteChifaLue",
        TypeRegleNotification.SortieSaisieManuelle => "VenteSaisieManuelle",
        TypeRegleNotification.RapportPeriodique    => "RapportPeriodique",
        TypeRegleNotification.OperationCaisse      => "OperationCaisse",
        _                                          => type.ToString(),
    };

    /// <summary>Invalide le cache : la prochaine lecture interroge la base.</summary>
    public void Invalider() => _cache = null;

    /// <summary>Vrai s'il n'y a aucune cible — la règle vaut alors pour tout
    /// événement de son type.</summary>
    private static bool SansCible(NotificationRegleSet regle)
        => regle.Cibles is null || regle.Cibles.Count == 0;

    /// <summary>Vrai si une règle du type s'applique à la clé donnée — permet
    /// aux appelants de ne collecter une charge utile que si elle servira.
    /// Même logique de ciblage que
    /// <see cref="TrouverRegleApplicableAsync"/>.</summary>
    public async Task<bool> EstActiveAsync(TypeRegleNotification type, string? cleCible = null)
        => await TrouverRegleApplicableAsync(type, cleCible) is not null;

    /// <summary>Point d'entrée événement. Telegram d'abord (si la clé
    /// d'unicité n'a pas déjà été réservée), puis push. Une exception interne
    /// n'est jamais propagée.</summary>
    public async Task DeclencherAsync(
        TypeRegleNotification type, string texte, string cleUnicite,
        object? donneesPush = null, string? cleCible = null)
    {
        try
        {
            var regle = await TrouverRegleApplicableAsync(type, cleCible);
            if (regle is null) return;

            // Keys are reserved only when the Telegram channel is on, so a push-only rule never
            // uses up a key that a later Telegram rule would need.
            if (regle.ParTelegram
                && (await ReserverClesAsync(new[] { cleUnicite })).Autorise(cleUnicite))
                await _telegram.EnvoyerTexteAsync(texte, type.ToString());

            // Push does not depend on the Telegram reservation: a replayed event whose key was
            // already reserved still reaches the outbox here.
            if (regle.ParPush)
                await DeposerPushAsync(type, cleUnicite, donneesPush ?? new { texte });
        }
        catch (Exception)
        {
            // Best-effort : silencieux.
        }
    }

    /// <summary>Point d'entrée <b>lot</b> : un seul événement logique qui
    /// touche plusieurs lignes. Chaque ligne est retenue si une règle
    /// s'applique à sa cible. Push : une outbox par ligne. Telegram : les
    /// lignes <b>déjà notifiées</b> sont écartées, le reste part en <b>un
    /// seul</b> message groupé. Une exception interne n'est jamais
    /// propagée.</summary>
    public async Task DeclencherLotAsync(
        TypeRegleNotification type, string entete,
        IReadOnlyList<ElementAlerte> elements)
    {
        try
        {
            if (elements is null || elements.Count == 0) return;

            // Chaque ligne est évaluée sur SA cible : dans un lot, les lignes
            // peuvent appartenir à des cibles différentes.
            NotificationRegleSet? regle = null;
            var retenus = new List<ElementAlerte>(elements.Count);
            foreach (var element in elements)
            {
                if (element is null || string.IsNullOrWhiteSpace(element.Ligne)) continue;
                // A line with a blank or unmatched target is dropped when the rule has targets.
                // With no targets, every line passes unless the type requires a target.
                var r = await TrouverRegleApplicableAsync(type, element.CleCible);
                if (r is null) continue;
                regle = r;
                retenus.Add(element);
            }
            // TrouverRegleApplicableAsync always takes the first rule of this type, so every
            // matched line yields the same rule object. Keeping the last one is enough to read the
            // channels and the target mode.
            if (regle is null || retenus.Count == 0) return;

            // Push d'abord : une outbox par ligne.
            // Une panne Telegram ne doit pas empêcher la cloche de la recevoir.
            if (regle.ParPush)
                foreach (var element in retenus)
                    await DeposerPushAsync(type, element.CleUnicite,
                        element.DonneesPush ?? new { ligne = element.Ligne });

            // Push entries are already written at this point, so a Telegram failure below cannot
            // take them back.
            if (!regle.ParTelegram) return;

            // Canal Telegram : seules les lignes dont la clé vient d'être
            // réservée repartent.
            var reservees = await ReserverClesAsync(retenus.Select(e => e.CleUnicite));
            // Lines with a blank CleUnicite always pass, because Autorise accepts blank keys. Such
            // lines are resent on every replay.
            var lignes = retenus
                .Where(e => reservees.Autorise(e.CleUnicite))
                .Select(e => e.Ligne)
                .ToList();
            if (lignes.Count == 0) return;

            // Règle sans cible sur un type à récapitulatif : les lignes sont
            // mises en file pour le récapitulatif horaire.
            if (SansCible(regle) && TypesARecapitulatifHoraire.Contains(type))
            {
                // The digest takes the place of the immediate message for these lines. This only
                // applies to a rule with no targets; a targeted rule on the same type still sends
                // at once.
                await _telegram.EmpilerPourRecapitulatifAsync(type.ToString(), lignes);
                return;
            }

            await _telegram.EnvoyerLotAsync(entete, lignes, type.ToString());
        }
        catch (Exception)
        {
            // Best-effort : silencieux.
        }
    }

    /// <summary>Variante <b>Telegram seul</b> de
    /// <see cref="DeclencherLotAsync"/>, sans contrôle de règle ni push :
    /// les lignes dont la clé n'a pas déjà été réservée partent en un seul
    /// message groupé. Une exception interne n'est jamais propagée.</summary>
    public async Task DeclencherLotTelegramAsync(
        string entete, IReadOnlyList<ElementAlerte> elements)
    {
        try
        {
            // A null list gives a null result, which the next check treats like an empty one.
            var retenus = elements?.Where(e => e is not null && !string.IsNullOrWhiteSpace(e.Ligne)).ToList();
            if (retenus is null || retenus.Count == 0) return;

            // Pas de contrôle de règle ni de cible ici : l'appelant s'en charge.
            var reservees = await ReserverClesAsync(retenus.Select(e => e.CleUnicite));
            var lignes = retenus
                .Where(e => reservees.Autorise(e.CleUnicite))
                .Select(e => e.Ligne)
                .ToList();
            if (lignes.Count == 0) return;

            // No rule type goes with this batch, so the type label passed on is null.
            await _telegram.EnvoyerLotAsync(entete, lignes, null);
        }
        catch (Exception)
        {
            // Best-effort : silencieux.
        }
    }

    /// <summary>Réserve des clés dans la table partagée : vérifie d'abord
    /// leur présence en <b>une seule requête</b>, puis n'insère que les clés
    /// absentes.</summary>
    private async Task<ClesReservees> ReserverClesAsync(IEnumerable<string> cles)
    {
        // Blank keys are removed here and duplicates are merged using exact, case-sensitive
        // comparison. A batch that repeats a key reserves it once, and every line carrying that
        // key is allowed.
        var demandees = cles?.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.Ordinal).ToList();
        var neuves = new HashSet<string>(StringComparer.Ordinal);
        // With nothing to reserve, the result allows only blank keys.
        if (demandees is null || demandees.Count == 0) return new ClesReservees(neuves);

        try
        {
            await using var db = new AppDbContext();
            var existantes = await db.NotificationTelegramCles.AsNoTracking()
                .Where(k => demandees.Contains(k.Cle))
                .Select(k => k.Cle)
                .ToListAsync();
            var dejaDites = new HashSet<string>(existantes, StringComparer.Ordinal);

            var aInserer = demandees.Where(c => !dejaDites.Contains(c)).ToList();
            // Every key was already known, so nothing is allowed. The purge is also skipped,
            // because it only runs after an insert attempt.
            if (aInserer.Count == 0) return new ClesReservees(neuves);

            foreach (var cle in aInserer)
                db.NotificationTelegramCles.Add(new NotificationTelegramCleSet { Cle = cle });
            try
            {
                await db.SaveChangesAsync();
                foreach (var c in aInserer) neuves.Add(c);
            }
            catch (DbUpdateException)
            {
                // Insertion groupée en conflit : chaque clé est retentée
                // séparément, seules les réussites sont autorisées.
                foreach (var cle in aInserer)
                    if (await ReserverUneAsync(cle)) neuves.Add(cle);
            }

            // The purge runs inside the same try block, so a purge error lands in the catch below
            // and allows every requested key.
            await PurgerClesAsync();
        }
        catch (Exception)
        {
            // Table indisponible : toutes les clés demandées sont autorisées
            // plutôt que de ne rien envoyer.
            foreach (var cle in demandees) neuves.Add(cle);
        }

        return new ClesReservees(neuves);
    }

    /// <summary>
    /// Uses a fresh context so that entities left over from the failed batch insert are not saved
    /// again. A key conflict returns false; any other error propagates to the caller's catch.
    /// </summary>
    private static async Task<bool> ReserverUneAsync(string cle)
    {
        try
        {
            await using var db = new AppDbContext();
            db.NotificationTelegramCles.Add(new NotificationTelegramCleSet { Cle = cle });
            await db.SaveChangesAsync();
            return true;
        }
        catch (DbUpdateException) { return false; }
    }

    private static async Task PurgerClesAsync()
    {
        // Throttled by a static timestamp shared across instances: at most one purge attempt per
        // hour per process.
        if (DateTime.UtcNow - _dernierePurgeCles < IntervallePurgeCles) return;
        // The timestamp is set before the attempt, so a failed purge also waits a full hour before
        // the next try.
        _dernierePurgeCles = DateTime.UtcNow;
        try
        {
            // Example: at 10:00 on day 31, keys created before 10:00 on day 1 are deleted.
            var seuil = DateTime.Now - RetentionCles;
            await using var db = new AppDbContext();
            await db.NotificationTelegramCles.Where(k => k.CreeLe < seuil).ExecuteDeleteAsync();
        }
        catch { /* purge best-effort */ }
    }

    /// <summary>Règle active (au moins un canal) applicable au type, sinon
    /// null. Une règle sans cible s'applique à tout, sauf pour les types
    /// exigeant une cible ; avec cibles, la clé de l'appelant doit en faire
    /// partie (comparaison insensible à la casse, ou même carte pour une cible
    /// de type assuré).</summary>
    private async Task<NotificationRegleSet?> TrouverRegleApplicableAsync(
        TypeRegleNotification type, string? cleCible)
    {
        var regle = (await ChargerAsync()).FirstOrDefault(r => r.Type == type);
        // A rule that is inactive, or active with both channels off, counts as no rule at all.
        // This also makes EstActiveAsync return false for it.
        if (regle is not { Actif: true } || (!regle.ParTelegram && !regle.ParPush)) return null;
        var sansCible = regle.Cibles is null || regle.Cibles.Count == 0;
        if (sansCible && TypesExigeantUneCible.Contains(type)) return null;
        if (sansCible) return regle;
        // A targeted rule never matches a call that has no target key.
        if (string.IsNullOrWhiteSpace(cleCible)) return null;
        // A match needs either the same key, ignoring case, or, for an insured-person target, the
        // same card according to CartesSurveillees.MemeCarte.
        return regle.Cibles!.Any(c =>
                       string.Equals(c.CleCible, cleCible, StringComparison.OrdinalIgnoreCase)
                       || (c.TypeCible == TypeCibleNotification.Assure
                           && CartesSurveillees.MemeCarte(c.CleCible, cleCible)))
            ? regle
            : null;
    }

    /// <summary>Liste des règles avec leurs cibles, depuis le cache ou relue
    /// en base (cache 60 s).</summary>
    private async Task<List<NotificationRegleSet>> ChargerAsync()
    {
        // The cache is read once into a local, without the lock, so a concurrent Invalider cannot
        // turn the returned list into null between the check and the return.
        var instantane = _cache;
        if (instantane is not null && DateTime.UtcNow - _cacheLuLe < FraicheurCache)
            return instantane;

        // Only one reload at a time. Callers waiting here see the check below succeed once the
        // first reload has refreshed the cache.
        await _verrou.WaitAsync();
        try
        {
            // This second check avoids reloading right after another caller has just done it.
            if (_cache is not null && DateTime.UtcNow - _cacheLuLe < FraicheurCache)
                return _cache;

            await using var db = new AppDbContext();
            _cache = await db.NotificationRegles.AsNoTracking()
                .Include(r => r.Cibles)
                .ToListAsync();
            // The timestamp is set after the read, so the 60 s are counted from the moment the
            // data arrived.
            _cacheLuLe = DateTime.UtcNow;
            return _cache;
        }
        finally
        {
            _verrou.Release();
        }
    }

    /// <summary>Dépose une entrée dans l'outbox push (une par événement, ou
    /// par ligne en lot).</summary>
    private static async Task DeposerPushAsync(
        TypeRegleNotification type, string cleUnicite, object donnees)
    {
        await using var db = new AppDbContext();
        db.NotificationPushOutbox.Add(new NotificationPushOutboxSet
        {
            TypeEvenement = TypePortail(type),
            CleUnicite = cleUnicite,
            DonneesJson = JsonSerializer.Serialize(donnees),
        });
        await db.SaveChangesAsync();
    }
}
