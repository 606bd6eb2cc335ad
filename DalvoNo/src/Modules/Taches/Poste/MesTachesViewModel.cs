using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Prism.Commands;
using Prism.Mvvm;
using DalvoNo.Core.Security.Services;
using DalvoNo.Modules.Core.Exceptions;

namespace DalvoNo.Modules.Taches.Poste
{
    /// <summary>
    /// Écran « Mes tâches » d'un poste. Deux rôles, le même écran : le
    /// titulaire (sans employé) voit les tâches sans destinataire ; chaque
    /// employé n'y voit que les siennes. Pendant un rappel, les tâches
    /// urgentes, nouvelles puis relancées passent en tête.
    /// </summary>
    public sealed class MesTachesViewModel : BindableBase
    {
        private readonly TachesLectures _lectures;
        private readonly TachesService _service;
        private readonly ISecurityService _securite;

        /// <summary>L'Assistant IA, pour la phrase de conseil. Nullable : sans lui, pas de phrase.</summary>
        private readonly DalvoNo.Modules.Core.AI.IAIService? _ia;

        private List<TacheLigne>? _dernieresTaches;

        public MesTachesViewModel(
            TachesLectures lectures, TachesService service, ISecurityService securite,
            DalvoNo.Modules.Core.AI.IAIService? ia)
        {
            _lectures = lectures;
            _service = service;
            _securite = securite;
            _ia = ia;
            RafraichirCommand = new DelegateCommand(async () =>
            {
                // Un rafraîchissement n'est pas un rappel : les nouveautés déjà vues ne se redisent pas.
                _rappels.Clear();
                EstRappel = false;
                await ChargerAsync(_employeId, _prenom);
            });
            OuvrirEcranCommand = new DelegateCommand(() =>
                NavigationTaches.OuvrirEcranTaches(Taches.FirstOrDefault()?.Ligne.Id));
            PlusTardCommand = new DelegateCommand(() => SurPlusTard?.Invoke());
        }

        private ObservableCollection<TacheCarteViewModel> _taches = new();
        public ObservableCollection<TacheCarteViewModel> Taches
        {
            get => _taches;
            private set { if (SetProperty(ref _taches, value)) RaisePropertyChanged(nameof(AucuneTache)); }
        }
        public bool AucuneTache => Taches.Count == 0 && !Occupe;

        private bool _occupe;
        public bool Occupe
        {
            get => _occupe;
            private set { if (SetProperty(ref _occupe, value)) RaisePropertyChanged(nameof(AucuneTache)); }
        }

        private string _titre = "Mes tâches";
        public string Titre
        {
            get => _titre;
            private set { if (SetProperty(ref _titre, value)) RaisePropertyChanged(nameof(TitreAffiche)); }
        }

        /// <summary>
        /// Le titre en tête de l'écran : d'ordinaire le titre ; pendant un
        /// rappel, s'il n'y a qu'une seule tâche nouvelle (ou, sans nouvelle,
        /// une seule relance) et aucune autre urgente, le titre de cette tâche.
        /// </summary>
        public string TitreAffiche
        {
            get
            {
                if (!EstRappel) return Titre;
                var nouvelles = Taches.Where(t => t.Rappel == "Nouveau").ToList();
                var relancees = Taches.Where(t => t.Rappel == "Relance").ToList();
                // A task is named only when it is the single new one, or, with no new ones, the
                // single followed-up one. Two new tasks fall back to Titre.
                var nommee = nouvelles.Count == 1 ? nouvelles[0]
                    : nouvelles.Count == 0 && relancees.Count == 1 ? relancees[0]
                    : null;
                // Any other urgent task keeps the general title, so the header cannot name one
                // task while hiding an urgent one.
                if (nommee is null || Taches.Any(t => t.Urgente && t != nommee))
                    return Titre;
                return (nommee.Rappel == "Nouveau" ? "Nouvelle tâche : " : "Relance : ") + nommee.Ligne.Titre;
            }
        }

        private string _briefing = "";
        public string Briefing { get => _briefing; private set => SetProperty(ref _briefing, value); }

        private string? _ligneUrgente;
        /// <summary>La première tâche urgente (priorité ≥ 2) qui n'est pas à prendre.</summary>
        public string? LigneUrgente
        {
            get => _ligneUrgente;
            private set => SetProperty(ref _ligneUrgente, value);
        }

        private string? _conseil;
        /// <summary>La phrase du conseiller IA ; absente si l'Assistant est indisponible.</summary>
        public string? Conseil
        {
            get => _conseil;
            private set => SetProperty(ref _conseil, value);
        }

        private string? _erreur;
        public string? Erreur { get => _erreur; set => SetProperty(ref _erreur, value); }

        private string? _info;
        /// <summary>Retour furtif d'une confirmation de geste — se retire seul.</summary>
        public string? Info { get => _info; private set => SetProperty(ref _info, value); }

        private CancellationTokenSource? _infoCts;

        private bool _estRappel;
        /// <summary>
        /// L'écran s'annonce comme des rappels fraîchement arrivés.
        /// Retombe au prochain rafraîchissement.
        /// </summary>
        public bool EstRappel
        {
            get => _estRappel;
            set { if (SetProperty(ref _estRappel, value)) { RaisePropertyChanged(nameof(EnteteLibelle)); RaisePropertyChanged(nameof(TitreAffiche)); } }
        }

        /// <summary>
        /// L'entête : d'ordinaire « TÂCHES » ; pendant un rappel, « ⏰ RAPPEL — … »
        /// avec le compte des urgentes, nouvelles et relances.
        /// </summary>
        public string EnteteLibelle
        {
            get
            {
                if (!EstRappel) return "TÂCHES";
                var nouveaux = Taches.Where(t => t.Rappel == "Nouveau").ToList();
                int relances = Taches.Count(t => t.Rappel == "Relance");
                int urgentes = Taches.Count(t => t.Urgente);
                // Urgent tasks take priority in the header wording, even when none of them carries
                // a reminder label.
                if (urgentes > 0) return LibelleRappelAvecUrgentes(urgentes, nouveaux.Count, relances);
                if (nouveaux.Count == 1 && relances == 0)
                    return "⏰ RAPPEL — 1 NOUVELLE TÂCHE";
                if (nouveaux.Count > 0 && relances == 0)
                    return $"⏰ RAPPEL — {nouveaux.Count} NOUVELLES TÂCHES";
                if (nouveaux.Count == 0 && relances == 1)
                    return "⏰ RAPPEL — 1 TÂCHE RELANCÉE";
                if (nouveaux.Count == 0 && relances > 1)
                    return $"⏰ RAPPEL — {relances} TÂCHES RELANCÉES";
                // Reached only with at least one new and one followed-up task, for example "2
                // nouvelles, 1 relance".
                if (nouveaux.Count + relances > 0)
                    return $"⏰ RAPPEL — {CompteRenduTaches.Pluriel(nouveaux.Count, "nouvelle")}, {CompteRenduTaches.Pluriel(relances, "relance")}";
                // Reached when reminders are active but no loaded card carries a label, such as a
                // reminded task that is no longer in the list.
                return "⏰ RAPPEL — DU NOUVEAU DANS VOS TÂCHES";
            }
        }

        /// <summary>Le rappel quand il y a des tâches urgentes, en plus des nouveautés et/ou des relances.</summary>
        public static string LibelleRappelAvecUrgentes(int urgentes, int nouvelles, int relances) =>
            "⏰ RAPPEL — " + string.Join(", ", new[]
            {
                CompteRenduTaches.Pluriel(urgentes, "urgente"),
                nouvelles > 0 ? CompteRenduTaches.Pluriel(nouvelles, "nouvelle") : null,
                relances > 0 ? CompteRenduTaches.Pluriel(relances, "relance") : null,
            }.Where(s => s is not null));

        private readonly Dictionary<Guid, string> _rappels = new();

        /// <summary>
        /// Marque les tâches rappelées sur les cartes déjà chargées et les
        /// range en tête. Appelé APRÈS ChargerAsync.
        /// </summary>
        public void MarquerRappels(IReadOnlyList<RappelTache> rappels)
        {
            // Labels accumulate across calls; a later reminder for the same task overwrites its
            // label.
            foreach (var r in rappels)
                _rappels[r.Ligne.Id] = r.Etiquette;
            foreach (var c in Taches)
                c.Rappel = _rappels.TryGetValue(c.Ligne.Id, out var e) ? e : null;
            // The collection is replaced rather than sorted in place, so the Taches setter
            // notifies the view and recomputes AucuneTache. OrderBy is stable, so tasks of equal
            // rank keep their loaded order.
            Taches = new ObservableCollection<TacheCarteViewModel>(Taches.OrderBy(c => RangRappel(c.Urgente, c.Rappel)));
            // EstRappel reflects every label gathered since the last clear, not just this batch,
            // so it stays true even when rappels is empty.
            EstRappel = _rappels.Count > 0;
            RaisePropertyChanged(nameof(EnteteLibelle));
            RaisePropertyChanged(nameof(TitreAffiche));
        }

        /// <summary>Les urgentes en tête, puis les nouvelles, puis les relances, puis le reste.</summary>
        public static int RangRappel(bool urgente, string? rappel) =>
            urgente ? 0 : rappel == "Nouveau" ? 1 : rappel is null ? 3 : 2;

        /// <summary>Fenêtre hôte — fournie par la vue.</summary>
        public Window? Fenetre { get; set; }
        /// <summary>Appelé quand l'utilisateur remet ses tâches à plus tard.</summary>
        public Action? SurPlusTard { get; set; }
        /// <summary>Demande de confirmation fournie par le poste.</summary>
        public Func<string, bool> Confirmer { get; set; } = _ => true;

        public bool EstTitulaire => _employeId is null;

        /// <summary>Écran complet : admin, session sans utilisateur, ou droit de lecture sur les tâches.</summary>
        public bool PeutOuvrirEcran =>
            _securite.IsAdminSession || _securite.CurrentUserId is null
            || _securite.CanExecute("Taches", "Read");

        private int? _employeId;
        private string? _prenom;

        public DelegateCommand RafraichirCommand { get; }
        public DelegateCommand OuvrirEcranCommand { get; }
        public DelegateCommand PlusTardCommand { get; }

        /// <param name="employeId">null — vue du titulaire (tâches sans destinataire).</param>
        public async Task ChargerAsync(int? employeId, string? prenom)
        {
            // Reminder labels belong to one person: switching employee (or to the owner view,
            // null) drops them, but reloading the same person keeps them so cards rebuilt after a
            // gesture stay tagged.
            if (employeId != _employeId) _rappels.Clear();
            _employeId = employeId;
            _prenom = prenom;
            Erreur = null;
            Titre = employeId is null ? "Tâches du titulaire" : "Mes tâches" + (string.IsNullOrWhiteSpace(prenom) ? "" : " — " + prenom);
            RaisePropertyChanged(nameof(EstTitulaire));
            RaisePropertyChanged(nameof(PeutOuvrirEcran));

            // While Occupe is true AucuneTache stays false, so an empty list during loading does
            // not flash the "no tasks" state; the finally clears it even when the read fails.
            Occupe = true;
            List<TacheLigne> taches;
            try { taches = await _lectures.MesTachesAsync(employeId); }
            catch (Exception ex) { Erreur = MessageErreur(ex, "Tâches illisibles"); return; }
            finally { Occupe = false; }

            _dernieresTaches = taches;
            // Cards are rebuilt here and lose any label set on the old ones, so the reminder tag
            // is reapplied from _rappels before sorting.
            Taches = new ObservableCollection<TacheCarteViewModel>(taches.Select(t =>
                new TacheCarteViewModel(t, this)
                {
                    Rappel = _rappels.TryGetValue(t.Id, out var e) ? e : null,
                }).OrderBy(c => RangRappel(c.Urgente, c.Rappel)));
            // An urgent task is priority 2 or more and not marked APrendre; only the first such
            // task, in the order returned by the read, is named on the urgency line.
            var urgente = taches.FirstOrDefault(t => t.Priorite >= 2 && !t.APrendre);
            // A tip is only sought for an employee, with an assistant present, at least two
            // non-APrendre tasks and no urgent one; when none of that holds, the last Briefing
            // argument is true only if there is no urgent task.
            bool suggerable = employeId is not null && _ia is not null
                              && taches.Count(t => !t.APrendre) >= 2
                              && urgente is null;
            Briefing = CompteRenduTaches.Briefing(employeId is null ? null : prenom, taches, DateTime.Now, urgente is null && !suggerable);
            LigneUrgente = urgente is null ? null : "URGENT : commencez par « " + urgente.Titre + " »";
            RaisePropertyChanged(nameof(EnteteLibelle));
            RaisePropertyChanged(nameof(TitreAffiche));

            // Voir les tâches = les avoir lues ; échec silencieux.
            if (employeId is int vue)
            {
                // Only non-APrendre tasks are marked seen; this runs after the cards are shown, so
                // a failure here cannot hide the list.
                try { await _service.MarquerVuesAsync(taches.Where(t => !t.APrendre).Select(t => t.Id).ToList(), vue); }
                catch { /* marquer vu ne doit pas gêner l'écran */ }

                // Not awaited: the tip may arrive after this method returns, or never.
                // ConseillerAsync catches its own exceptions.
                ConseillerAsync(vue, prenom, taches);
            }
            else
            {
                // The owner view never gets a tip, so one left over from an employee is cleared.
                Conseil = null;
            }
        }

        /// <summary>
        /// Les conseils déjà donnés, par employé et par demi-journée :
        /// une même demi-journée ne redemande pas l'Assistant.
        /// </summary>
        private static readonly Dictionary<string, string> ConseilsDonnes = new();

        private async Task ConseillerAsync(int employeId, string? prenom, List<TacheLigne> taches)
        {
            var actives = taches.Where(t => !t.APrendre).ToList();
            if (_ia is null || actives.Count < 2)
            {
                Conseil = null;
                return;
            }
            if (actives.Any(t => t.Priorite >= 2))
            {
                Conseil = null;
                return;
            }

            // One cache key per employee per half-day, split at 13:00. For example, employee 7 at
            // 14:05 on 3 March 2025 gives "7:20250303:pm".
            string cle = $"{employeId}:{DateTime.Now:yyyyMMdd}:{(DateTime.Now.Hour < 13 ? "am" : "pm")}";
            // ConseilsDonnes is static and shared by every instance, so reads and writes are done
            // under a lock.
            lock (ConseilsDonnes)
            {
                if (ConseilsDonnes.TryGetValue(cle, out var connu))
                {
                    Conseil = connu;
                    return;
                }
            }

            // The previous tip is not left on screen while the Assistant is asked, nor after it
            // gives nothing.
            if (_employeId == employeId) Conseil = null;
            try
            {
                string prompt = AssistantTaches.PromptConseil(prenom ?? "", taches);
                // The image list is empty: only the text prompt is sent.
                var tache = _ia.AnalyzeInvoiceAsync<AssistantTaches.ConseilIA>(prompt, new List<byte[]>(), "Assistant");
                // Pas plus de vingt secondes pour une phrase de conseil.
                if (await Task.WhenAny(tache, Task.Delay(TimeSpan.FromSeconds(20))) != tache)
                    return;
                string? dit = AssistantTaches.NettoyerPhrase((await tache).Parsed?.Texte);
                if (dit is null) return;
                lock (ConseilsDonnes) ConseilsDonnes[cle] = dit;
                // The employee may have changed during the wait. The tip is still cached under its
                // key but only shown if the same employee is still displayed.
                if (_employeId == employeId) Conseil = dit;
            }
            catch { /* un conseil en plus ne doit pas gêner les tâches */ }
        }

        /// <summary>Auteur du geste selon le profil connecté.</summary>
        internal ActeurTache Acteur => _employeId is int id
            ? ActeurTache.Employe(id, _prenom ?? "")
            : ActeurTache.Titulaire;

        /// <summary>Geste puis rechargement ; ok ≠ null affiche le message furtif de confirmation.</summary>
        internal async Task ExecuterAsync(Func<ActeurTache, Task> geste, string? ok = null)
        {
            Erreur = null;
            try
            {
                await geste(Acteur);
                await ChargerAsync(_employeId, _prenom);
                // Runs only after the reload succeeded, so a failed gesture shows Erreur and never
                // the confirmation.
                if (ok is not null) _ = AfficherInfoAsync(ok); // lancée, pas attendue — le message se retire seul après 4 s
            }
            catch (TacheRefuseeException ex) { Erreur = ex.Message; }
            catch (Exception ex) { Erreur = MessageErreur(ex, "Action impossible"); }
        }

        private async Task AfficherInfoAsync(string texte)
        {
            // Cancelling the previous timer stops an older message from clearing a newer one
            // early.
            _infoCts?.Cancel();
            var source = _infoCts = new CancellationTokenSource();
            Info = texte;
            // Info is cleared only when the delay ends uncancelled; a newer call has already set
            // its own text.
            try { await Task.Delay(TimeSpan.FromSeconds(4), source.Token); Info = null; }
            catch (OperationCanceledException) { } // un geste plus récent l'a remplacé
        }

        /// <summary>Une panne passagère du serveur donne un message fixe ; le reste garde son message.</summary>
        internal static string MessageErreur(Exception ex, string prefixe) =>
            DbExceptionTranslator.EstPanneTransitoire(ex)
                ? "Le serveur de l'officine ne répond pas — réessayez."
                : prefixe + " : " + ex.GetBaseException().Message;

        internal TachesService Service => _service;
        internal TachesLectures Lectures => _lectures;
    }

    /// <summary>Miniature d'une photo.</summary>
    public sealed class VignettePhoto
    {
        public int Id { get; init; }
        public ImageSource? Image { get; init; }
    }

    /// <summary>Une étape cochable d'une tâche.</summary>
    public sealed class EtapeCarteViewModel : BindableBase
    {
        private readonly Func<EtapeCarteViewModel, bool, Task> _surBascule;

        /// <param name="surBascule">Appelé à chaque changement de la case.</param>
        public EtapeCarteViewModel(EtapeLigne e, bool modifiable, Func<EtapeCarteViewModel, bool, Task> surBascule)
        {
            Id = e.Id;
            // For example, Ordre 2 and Libelle "Ranger" display as "2. Ranger".
            Libelle = $"{e.Ordre}. {e.Libelle}";
            _cochee = e.Cochee;
            Modifiable = modifiable;
            _surBascule = surBascule;
        }

        public int Id { get; }
        public string Libelle { get; }
        public bool Modifiable { get; }
        /// <summary>Contraire de Modifiable.</summary>
        public bool EnLectureSeule => !Modifiable;
        /// <summary>Le rendu de la case.</summary>
        public string LibelleCase => (_cochee ? "☑ " : "☐ ") + Libelle;
        private bool _cochee;
        public bool Cochee
        {
            get => _cochee;
            set
            {
                if (_cochee == value) return;
                _cochee = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(LibelleCase));
                // Not awaited, so the checkbox value is already changed before the callback
                // finishes, and any failure is left to the callback. Setting the same value does
                // nothing.
                _ = _surBascule(this, value);
            }
        }
    }
}
