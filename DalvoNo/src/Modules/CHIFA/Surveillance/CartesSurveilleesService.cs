using System.Windows;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Prism.Ioc;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;

namespace DalvoNo.Modules.CHIFA.Surveillance;

/// <summary>
/// Le registre partagé des cartes surveillées, lu dans la base de l'officine et rafraîchi toutes les minutes.
/// </summary>
public static class CartesSurveilleesService
{
    /// <summary>
    /// La ressource de sécurité qui donne le droit de modifier le registre.
    /// </summary>
    public const string Ressource = "NotificationsConfiguration";

    /// <summary>
    /// L'intervalle entre deux relectures du registre.
    /// </summary>
    private static readonly TimeSpan Intervalle = TimeSpan.FromMinutes(1);

    private static DispatcherTimer _minuteur;
    private static IReadOnlyDictionary<string, CarteSurveillee> _cartes = new Dictionary<string, CarteSurveillee>();
    private static int _lectureEnCours;

    /// <summary>Levé quand le contenu du registre a changé.</summary>
    public static event Action Modifiees;

    /// <summary>
    /// Les cartes en cours de surveillance, telles que lues à la dernière relecture.
    /// </summary>
    public static IReadOnlyCollection<CarteSurveillee> Toutes => _cartes.Values.ToList();

    /// <summary>
    /// Réservé aux tests, qui posent le registre sans passer par la base.
    /// </summary>
    internal static void RemplacerPourTest(IEnumerable<CarteSurveillee> cartes)
    {
        // Unlike LireAsync, ToDictionary throws on two cards with the same normalized key or on a
        // null key.
        _cartes = cartes.ToDictionary(c => CartesSurveillees.Normaliser(c.Nss), c => c);
        Publier();
    }

    // ------------------------------------------------------------------ La lecture au démarrage

    /// <summary>
    /// À poser une fois, au démarrage de l'application. Idempotent : un second appel ne relance pas la minuterie.
    /// La première lecture part tout de suite, sans attendre la première minute.
    /// </summary>
    public static void Demarrer()
    {
        if (_minuteur is not null) return;

        _minuteur = new DispatcherTimer(DispatcherPriority.Background) { Interval = Intervalle };
        // DispatcherTimer ticks on the UI thread. RafraichirAsync moves the database work off it
        // with Task.Run.
        _minuteur.Tick += async (_, _) => await RafraichirAsync();
        _minuteur.Start();

        // Fire and forget: RafraichirAsync catches its own errors, so the discarded task cannot
        // fault unobserved.
        _ = RafraichirAsync();
    }

    /// <summary>Le motif de surveillance pour ce NSS, ou <c>null</c>.</summary>
    public static CarteSurveillee Trouver(string nss)
    {
        var cle = CartesSurveillees.Normaliser(nss);
        return cle is not null && _cartes.TryGetValue(cle, out var c) ? c : null;
    }

    /// <summary>
    /// <c>true</c> quand la personne a le droit de surveiller, de corriger et de retirer.
    /// Lu à chaque appel ; une erreur de résolution vaut un refus.
    /// </summary>
    public static bool PeutModifier()
    {
        // The test override, when set, replaces the security check entirely.
        if (AutorisationForcee is not null) return AutorisationForcee();

        // The service is resolved on every call, so a change of user or rights takes effect
        // without a restart.
        try { return ContainerLocator.Container.Resolve<ISecurityService>().CanExecute(Ressource, "Update"); }
        catch { return false; }
    }

    /// <summary>Réservé aux tests : remplace la vérification du droit par <see cref="PeutModifier"/>.</summary>
    internal static Func<bool> AutorisationForcee;

    // ------------------------------------------------------------------ Lecture

    /// <summary>
    /// Relit le registre en base et ne publie que si son contenu a changé. Une lecture déjà en cours l'emporte ; une erreur est ignorée.
    /// </summary>
    public static async Task RafraichirAsync()
    {
        // Only one read runs at a time: a tick that arrives during a read returns at once. The
        // flag is cleared in finally, so a failed read never blocks later ones. A refresh asked
        // for after a write is also skipped while a tick's read is running; the change then shows
        // at the next read that finds it.
        if (Interlocked.Exchange(ref _lectureEnCours, 1) == 1) return;

        try
        {
            var lues = await Task.Run(LireAsync);
            // A read that matches the current register publishes nothing, so screens are not
            // notified every minute.
            if (lues is null || MemeContenu(lues, _cartes)) return;

            // The dictionary is swapped whole and never changed in place. Readers of Toutes and
            // Trouver see either the old register or the new one, never a partial one.
            _cartes = lues;
            Publier();
        }
        catch (Exception) { return; }
        finally { Interlocked.Exchange(ref _lectureEnCours, 0); }
    }

    private static async Task<IReadOnlyDictionary<string, CarteSurveillee>> LireAsync()
    {
        using var db = new AppDbContext();

        var lignes = await db.NotificationRegleCibles.AsNoTracking()
            .Where(c => c.TypeCible == TypeCibleNotification.Assure
                        && c.NotificationRegleSet.Type == TypeRegleNotification.CarteChifaAssure)
            .Select(c => new { c.CleCible, c.Libelle, c.Motif, c.AjouteLe })
            .ToListAsync();

        var resultat = new Dictionary<string, CarteSurveillee>();
        foreach (var ligne in lignes)
        {
            var cle = CartesSurveillees.Normaliser(ligne.CleCible);
            // Rows whose key normalizes to null are dropped. When several rows normalize to the
            // same key, the first one read is kept.
            if (cle is null || resultat.ContainsKey(cle)) continue;
            resultat[cle] = new CarteSurveillee(cle, ligne.Libelle, ligne.Motif, ligne.AjouteLe);
        }

        return resultat;
    }

    /// <summary>Même contenu : taille pareille, et pour chaque clé une carte égale.</summary>
    private static bool MemeContenu(IReadOnlyDictionary<string, CarteSurveillee> a, IReadOnlyDictionary<string, CarteSurveillee> b) =>
        a.Count == b.Count
        && a.All(kv => b.TryGetValue(kv.Key, out var c) && c == kv.Value);

    private static void Publier()
    {
        var app = Application.Current;
        // With no application, or while the dispatcher is shutting down, queued work would not
        // run. The event is raised on the calling thread instead.
        if (app is null || app.Dispatcher.HasShutdownStarted)
        {
            Modifiees?.Invoke();
            return;
        }

        // Handlers always run on the UI thread when the dispatcher is alive. From a background
        // thread the call is queued and not awaited.
        if (app.Dispatcher.CheckAccess()) Modifiees?.Invoke();
        else app.Dispatcher.BeginInvoke(() => Modifiees?.Invoke());
    }

    /// <summary>
    /// Lit la règle <c>CarteChifaAssure</c>. Absente ou illisible, l'alerte est considérée inactive, canal Telegram coché.
    /// </summary>
    public static async Task<EtatAlerte> LireAlerteAsync()
    {
        try
        {
            return await Task.Run(async () =>
            {
                using var db = new AppDbContext();
                var set = await db.NotificationRegles.AsNoTracking()
                    .Where(r => r.Type == TypeRegleNotification.CarteChifaAssure)
                    .Select(r => new { r.Actif, r.ParTelegram, r.ParPush })
                    .FirstOrDefaultAsync();

                // These defaults match what SurveillerAsync writes when it creates the rule.
                return set is null
                    ? new EtatAlerte(Active: false, ParTelegram: true, ParPush: false)
                    : new EtatAlerte(set.Actif, set.ParTelegram, set.ParPush);
            });
        }
        catch { return new EtatAlerte(Active: false, ParTelegram: true, ParPush: false); }
    }

    /// <summary>
    /// L'état de l'alerte des cartes surveillées.
    /// </summary>
    public sealed record EtatAlerte(bool Active, bool ParTelegram, bool ParPush)
    {
        /// <summary>L'alerte est active et au moins un canal est coché.</summary>
        public bool Previent => Active && (ParTelegram || ParPush);
    }

    // ------------------------------------------------------------------ Écriture

    /// <summary>
    /// Au clic sur « Surveiller » d'une carte. L'écriture se fait hors du fil de l'interface.
    /// </summary>
    public static async Task SurveillerAsync(string nss, string libelle, string motif, bool activerAlerte)
    {
        var cle = CartesSurveillees.Normaliser(nss)
            ?? throw new ArgumentException("Ce NSS ne porte aucun chiffre.", nameof(nss));

        motif = CartesSurveillees.NettoyerMotif(motif);
        libelle = string.IsNullOrWhiteSpace(libelle) ? null : libelle.Trim();
        // Longer labels are cut to their first 200 characters. A blank label becomes null.
        if (libelle is { Length: > 200 }) libelle = libelle[..200];

        await Task.Run(async () =>
        {
            using var db = new AppDbContext();

            // Une seule règle pour toute la surveillance des cartes ; si elle n'existe pas encore, je l'ouvre — inactive, avec le canal Telegram déjà coché.
            var regle = await db.NotificationRegles
                .Include(r => r.Cibles)
                .FirstOrDefaultAsync(r => r.Type == TypeRegleNotification.CarteChifaAssure);

            if (regle is null)
            {
                regle = new NotificationRegleSet
                {
                    Type = TypeRegleNotification.CarteChifaAssure,
                    Actif = false,
                    ParTelegram = true,
                    CreeLe = DateTime.Now,
                };
                db.NotificationRegles.Add(regle);
            }

            // The match uses MemeCarte on the stored key, so a row saved in another format is
            // updated rather than duplicated.
            var cible = regle.Cibles.FirstOrDefault(c =>
                c.TypeCible == TypeCibleNotification.Assure && CartesSurveillees.MemeCarte(c.CleCible, cle));

            if (cible is null)
            {
                cible = new NotificationRegleCibleSet
                {
                    TypeCible = TypeCibleNotification.Assure,
                    CleCible = cle,
                    AjouteLe = DateTime.Now,
                };
                regle.Cibles.Add(cible);
            }

            // Label precedence: the new label, then the stored one, then the normalized NSS.
            cible.Libelle = libelle ?? cible.Libelle ?? cle;
            cible.Motif = motif;
            // Un assuré déjà surveillé garde sa date d'origine.
            cible.AjouteLe ??= DateTime.Now;

            // L'alerte ne s'active que sur demande expresse.
            if (activerAlerte)
            {
                // Turning the alert on also checks Telegram, so the rule warns by at least one
                // channel (Previent is true).
                regle.Actif = true;
                regle.ParTelegram = true;
            }

            regle.ModifieLe = DateTime.Now;

            await db.SaveChangesAsync();
        });

        await ApresEcritureAsync();
    }

    /// <summary>Retire la carte du registre ; les réglages de l'alerte restent en place.</summary>
    public static async Task RetirerAsync(string nss)
    {
        var cle = CartesSurveillees.Normaliser(nss);
        if (cle is null) return;

        await Task.Run(async () =>
        {
            using var db = new AppDbContext();

            var regle = await db.NotificationRegles
                .Include(r => r.Cibles)
                .FirstOrDefaultAsync(r => r.Type == TypeRegleNotification.CarteChifaAssure);

            if (regle is null) return;

            var retirees = regle.Cibles
                .Where(c => c.TypeCible == TypeCibleNotification.Assure && CartesSurveillees.MemeCarte(c.CleCible, cle))
                .ToList();
            if (retirees.Count == 0) return;

            foreach (var c in retirees) db.NotificationRegleCibles.Remove(c);

            // The count passed is the number of targets left once the removed ones are gone, for
            // example 3 targets minus 1 removed gives 2.
            if (CartesSurveillees.DoitCouperRegle(regle.Actif, regle.Cibles.Count - retirees.Count)) regle.Actif = false;

            regle.ModifieLe = DateTime.Now;

            await db.SaveChangesAsync();
        });

        await ApresEcritureAsync();
    }

    /// <summary>
    /// Après une écriture : invalide le service des notifications de l'officine (une erreur y est ignorée), puis relit le registre.
    /// </summary>
    private static async Task ApresEcritureAsync()
    {
        // The notifications service is invalidated before the register is reread. A missing
        // container or service is skipped, and an error there does not stop the reread.
        try { ContainerLocator.Container?.Resolve<Core.Notifications.NotificationsOfficineService>()?.Invalider(); } catch { }

        await RafraichirAsync();
    }
}
