/*
 * Drives the home page: it decides which widgets the current user may see, then loads the day's
 * figures, the activity alerts, the cash-session state and the most-used screens only for those
 * widgets. The constructor computes visibility with Compose, then starts ActiverAsync, which
 * reloads at most once a minute through LoadAsync. LoadAsync refreshes the aggregates, runs the
 * statistics and repository queries side by side with fallback values, and applies the results on
 * the UI thread through Dispatch. Security, session, home-display and usage-store events trigger
 * the same steps again, and Dispose detaches every one of these handlers.
 */
using Prism.Commands;
using Prism.Mvvm;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Modules.Assistant;
using DalvoNo.Modules.Configurations.Postes;
using DalvoNo.Modules.Fournisseurs.Creances;
using DalvoNo.Modules.PremierDemarrage;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Produits.Lots;
using DalvoNo.Modules.Sorties.Ventes.VenteChifa.Rejets;
using DalvoNo.Modules.Statistiques.Dashboard;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Stock.ProduitsPerimes;
using DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Acceuil
{
    /// <summary>
    /// Page d'accueil : synthese du jour (KPIs), alertes d'activite, actions rapides
    /// et etat de la session de caisse. Chaque widget s'affiche conditionnellement
    /// aux permissions RBAC de l'utilisateur ; les donnees ne sont chargees que pour
    /// les widgets autorises.
    /// </summary>
    [SecureResource("Acceuil")]
    public class AcceuilViewModel : BindableBase, System.IDisposable
    {
        private readonly StatistiquesRepository _stats;
        private readonly IAnalyticsOnDemandRefresher _refresher;
        private readonly AcceuilRepository _repo;
        private readonly ISecurityService _security;
        private readonly SessionViewModel _session;
        private bool _disposed;
        /// <summary>
        /// French culture shared by the date label, the session time, the capitalization and the
        /// "le dd/MM" recency label.
        /// </summary>
        private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

        private string _greeting = "Bonjour";
        private string _roleLabel = string.Empty;
        private string _initiales = "?";
        private bool _isAdmin;
        private bool _isSessionOpen;
        private string _sessionDepuis = string.Empty;
        private bool _canOuvrirSession;
        private bool _canFermerSession;
        private decimal _caJour;
        private decimal _beneficeJour;
        private int _nbVentesJour;
        private decimal _ticketMoyen;
        private decimal _especesCaisse;
        private decimal _tpeCaisse;
        private int _mesVentesJour;
        private decimal _mesCaJour;
        private bool _showCa;
        private bool _showBenefice;
        private bool _showVentes;
        private bool _showEspeces;
        private bool _showMesVentes;
        private bool _showAlertesCard;
        private bool _showSession;
        private bool _showKpis;
        private bool _hasDonnees;
        private bool _showAssistant;
        private bool _hasVuesFrequentes;
        private IEnumerable<AppCommand> _quickActions = Array.Empty<AppCommand>();
        private bool _showQuickActions;
        private bool _hasAlertes;
        private bool _isLoading;
        /// <summary>
        /// Starting at DateTime.MinValue makes the first activation always pass the one-minute
        /// check in ActiverAsync.
        /// </summary>
        private DateTime _dernierChargement = DateTime.MinValue;

        // ---- Premier demarrage : bandeau d'import propose au 1er acces ---
        public DalvoNo.Modules.PremierDemarrage.PremierDemarrageViewModel PremierDemarrage { get; }
        /// <summary>
        /// Reuses the static command exposed by PremierDemarrageViewModel rather than building a
        /// new one, so the banner and other screens share one command object.
        /// </summary>
        public AppCommand PremierDemarrageCommand { get; } = DalvoNo.Modules.PremierDemarrage.PremierDemarrageViewModel.AppCommand;

        public AcceuilViewModel(StatistiquesRepository stats,
                                IAnalyticsOnDemandRefresher refresher,
                                AcceuilRepository repo,
                                ISecurityService security,
                                SessionViewModel session,
                                PremierDemarrageViewModel premierDemarrage)
        {
            _stats = stats;
            _refresher = refresher;
            _repo = repo;
            _security = security;
            _session = session;
            PremierDemarrage = premierDemarrage;

            // The session commands are the SessionViewModel's own instances, so their enabled
            // state and effects are exactly those of the session screen.
            OuvrirSessionCommand = session.OuvrirSessionCommand;
            CloturerSessionCommand = session.CloturerSessionCommand;

            // ObservesProperty re-evaluates CanExecute whenever IsLoading changes, so the button
            // is disabled while a load runs.
            RefreshCommand = new DelegateCommand(
                async () => await LoadAsync(),
                () => !IsLoading)
                .ObservesProperty(() => IsLoading);

            // Computed once at construction and not updated afterwards, because DateLabel has no
            // setter.
            DateLabel = Capitalize(System.DateTime.Now.ToString("dddd d MMMM yyyy", Fr));

            // Assistant intelligent : carte d'acces + commande du bandeau
            AssistantCommand = AssistantViewModel.AppCommand;

            // Three of these five subscriptions are static events that hold a reference to this
            // instance; Dispose removes all five.
            _security.SecurityChanged += OnSecurityChanged;
            _session.PropertyChanged += OnSessionPropertyChanged;
            SessionViewModel.SessionClotureEvent += OnSessionCloture;
            PrincipalViewModel.AccueilAffiche += OnAccueilAffiche;
            VuesFrequentesStore.Default.Modifie += OnVuesFrequentesModifiees;

            // Compose must run before ActiverAsync, because ActiverAsync skips loading when
            // Compose has set HasDonnees to false.
            RefreshSessionState();
            Compose();
            // Started without awaiting, so the constructor returns before the first load finishes.
            _ = ActiverAsync();
        }

        // ---- Identite ------------------------------------------------------
        public string Greeting { get => _greeting; private set => SetProperty(ref _greeting, value); }
        public string RoleLabel { get => _roleLabel; private set => SetProperty(ref _roleLabel, value); }
        public string Initiales { get => _initiales; private set => SetProperty(ref _initiales, value); }
        public string DateLabel { get; }
        public bool IsAdmin { get => _isAdmin; private set => SetProperty(ref _isAdmin, value); }

        // ---- Session de caisse ---------------------------------------------
        public bool IsSessionOpen { get => _isSessionOpen; private set => SetProperty(ref _isSessionOpen, value); }
        public string SessionDepuis { get => _sessionDepuis; private set => SetProperty(ref _sessionDepuis, value); }
        public AppCommand OuvrirSessionCommand { get; }
        public AppCommand CloturerSessionCommand { get; }
        public bool CanOuvrirSession { get => _canOuvrirSession; private set => SetProperty(ref _canOuvrirSession, value); }
        public bool CanFermerSession { get => _canFermerSession; private set => SetProperty(ref _canFermerSession, value); }

        // ---- KPIs du jour ---------------------------------------------------
        public decimal CaJour { get => _caJour; private set => SetProperty(ref _caJour, value); }

        public decimal BeneficeJour
        {
            get => _beneficeJour;
            private set { if (SetProperty(ref _beneficeJour, value)) RaisePropertyChanged(nameof(BeneficeNegatif)); }
        }

        public bool BeneficeNegatif => _beneficeJour < 0;
        public int NbVentesJour { get => _nbVentesJour; private set => SetProperty(ref _nbVentesJour, value); }
        public decimal TicketMoyen { get => _ticketMoyen; private set => SetProperty(ref _ticketMoyen, value); }
        public decimal EspecesCaisse { get => _especesCaisse; private set => SetProperty(ref _especesCaisse, value); }
        public decimal TpeCaisse { get => _tpeCaisse; private set => SetProperty(ref _tpeCaisse, value); }
        public int MesVentesJour { get => _mesVentesJour; private set => SetProperty(ref _mesVentesJour, value); }
        public decimal MesCaJour { get => _mesCaJour; private set => SetProperty(ref _mesCaJour, value); }

        // Visibilite des KPIs (RBAC)
        public bool ShowCa { get => _showCa; private set => SetProperty(ref _showCa, value); }
        public bool ShowBenefice { get => _showBenefice; private set => SetProperty(ref _showBenefice, value); }
        public bool ShowVentes { get => _showVentes; private set => SetProperty(ref _showVentes, value); }
        public bool ShowEspeces { get => _showEspeces; private set => SetProperty(ref _showEspeces, value); }
        public bool ShowMesVentes { get => _showMesVentes; private set => SetProperty(ref _showMesVentes, value); }
        public bool ShowAlertesCard { get => _showAlertesCard; private set => SetProperty(ref _showAlertesCard, value); }
        public bool ShowSession { get => _showSession; private set => SetProperty(ref _showSession, value); }
        public bool ShowKpis { get => _showKpis; private set => SetProperty(ref _showKpis, value); }
        public bool HasDonnees { get => _hasDonnees; private set => SetProperty(ref _hasDonnees, value); }

        // Assistant intelligent : commande rapide surfacee en bandeau
        public AppCommand AssistantCommand { get; }
        public bool ShowAssistant { get => _showAssistant; private set => SetProperty(ref _showAssistant, value); }

        // Vues frequentes : les ecrans les plus ouverts, calcules a l'affichage
        // depuis le compteur d'usage. Disposees en mosaique adaptative dans la page.
        public const int NbVuesFrequentes = 10;
        public ObservableCollection<VueFrequente> VuesFrequentes { get; } = new();
        public bool HasVuesFrequentes { get => _hasVuesFrequentes; private set => SetProperty(ref _hasVuesFrequentes, value); }

        // Actions rapides
        public IEnumerable<AppCommand> QuickActions { get => _quickActions; private set => SetProperty(ref _quickActions, value); }
        public bool ShowQuickActions { get => _showQuickActions; private set => SetProperty(ref _showQuickActions, value); }

        // ---- Alertes --------------------------------------------------------
        public ObservableCollection<AcceuilAlerte> Alertes { get; } = new();
        public bool HasAlertes { get => _hasAlertes; private set => SetProperty(ref _hasAlertes, value); }

        // ---- Chargement -----------------------------------------------------
        public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }
        public DelegateCommand RefreshCommand { get; }

        private async Task ActiverAsync()
        {
            // The frequent views are rebuilt on every activation, even when no data widget is
            // visible or the last load is under a minute old.
            RebuildVuesFrequentes();
            if (!HasDonnees)
                return;

            // Throttle: with a load started at 10:00:30 and the page shown again at 10:01:10, the
            // gap is 40 s, below one minute, so nothing is reloaded.
            if (DateTime.Now - _dernierChargement < TimeSpan.FromMinutes(1))
                return;

            await LoadAsync();
        }

        private void OnAccueilAffiche(object? sender, System.EventArgs e)
            => Dispatch(async () => await ActiverAsync());

        private void OnVuesFrequentesModifiees(object? sender, System.EventArgs e)
            => Application.Current?.Dispatcher.BeginInvoke(new System.Action(RebuildVuesFrequentes));

        private async Task LoadAsync()
        {
            // Guards against overlapping loads from the refresh button, security changes and page
            // activation.
            if (IsLoading) return;
            IsLoading = true;
            // Stamped before the refresh, so a load that fails early still counts for the
            // one-minute throttle.
            _dernierChargement = DateTime.Now;

            try
            {
                // Agregats a jour
                var snapshotTask = _refresher.RefreshNowAsync();
                try
                {
                    await snapshotTask;
                }
                catch (Exception)
                {
                    // If the aggregate refresh throws, the load stops here and the previous
                    // figures stay on screen; the finally block still clears IsLoading.
                    return;
                }

                // No signed-in user gives 0, which skips the per-user KPIs and the user lookup
                // below in favour of empty defaults.
                int uid = _security.CurrentUserId ?? 0;
                // The same key is passed as start and end so that each KPI query covers today
                // only.
                int today = StatistiquesRepository.DateKey(System.DateTime.Today);

                // All seven queries are started before the single WhenAll, and each is wrapped by
                // SafeAsync so a failure yields its fallback (empty KPIs, null user, zero counts)
                // instead of failing the whole load.
                var kpisT = SafeAsync(() => _stats.GetKpisAsync(today, today), new DashboardKpis());
                var mesKpisT = uid > 0
                    ? SafeAsync(() => _stats.GetKpisEmployeAsync(today, today, uid), new DashboardKpis())
                    : System.Threading.Tasks.Task.FromResult(new DashboardKpis());
                var userT = uid > 0 ? SafeAsync<UtilisateurInfo?>(() => _repo.GetUtilisateurAsync(uid), null) : System.Threading.Tasks.Task.FromResult<UtilisateurInfo?>(null);
                var ruptT = SafeAsync(() => _repo.CountRupturesAsync(), 0);
                var peremT = SafeAsync(() => _repo.CountPeremptionsAsync(), (0, 0));
                var rejetsT = SafeAsync(() => _repo.CountRejetsAcorrigerAsync(), 0);
                var echuesT = SafeAsync(() => _repo.CountFacturesEchuesAsync(), 0);

                // None of these tasks can fault, since SafeAsync swallows exceptions, so WhenAll
                // always completes normally.
                await System.Threading.Tasks.Task.WhenAll(kpisT, mesKpisT, userT, ruptT, peremT, rejetsT, echuesT);

                // Reading Result does not block here because WhenAll has already completed every
                // task.
                var kpis = kpisT.Result;
                var mesKpis = mesKpisT.Result;
                var user = userT.Result;
                var (perimes, proches) = peremT.Result;

                // After the awaits the continuation may not be on the UI thread, so all bound
                // properties are set through Dispatch.
                Dispatch(() =>
                {
                    ApplyIdentity(user);
                    CaJour = kpis.CA;
                    BeneficeJour = kpis.Marge;
                    NbVentesJour = kpis.NbVentes;
                    TicketMoyen = kpis.TicketMoyen;
                    MesVentesJour = mesKpis.NbVentes;
                    MesCaJour = mesKpis.CA;
                    // Re-read on every load so the theoretical cash and card amounts follow the
                    // session's database row.
                    RefreshSessionState();
                    RebuildAlertes(ruptT.Result, perimes, proches, rejetsT.Result, echuesT.Result);
                });
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void ApplyIdentity(UtilisateurInfo? user)
        {
            var h = System.DateTime.Now.Hour;
            // Greeting by hour: 11 gives "Bonjour", 14 gives "Bon après-midi", 18 and later give
            // "Bonsoir".
            var salut = h < 12 ? "Bonjour" : h < 18 ? "Bon après-midi" : "Bonsoir";

            // An admin session or a missing user record gets a greeting without first name, a
            // fixed "SP" avatar and, for non-admins, the login name as role.
            if (IsAdmin || user == null)
            {
                Greeting = salut;
                RoleLabel = IsAdmin ? "Administrateur" : (_security.CurrentUser ?? "Utilisateur");
                Initiales = "SP";
                return;
            }

            var prenom = (user.Prenom ?? string.Empty).Trim();
            // A blank first name falls back to the bare greeting rather than leaving a dangling
            // comma.
            Greeting = string.IsNullOrEmpty(prenom) ? salut : $"{salut}, {prenom}";
            RoleLabel = string.IsNullOrWhiteSpace(user.Role) ? "Employé" : user.Role;
            Initiales = BuildInitiales(user.Prenom, user.Nom);
        }

        private void RebuildAlertes(int ruptures, int perimes, int proches, int rejets, int echues)
        {
            // Cleared first so each load replaces the alerts; the list is filled again only after
            // sorting.
            Alertes.Clear();
            var rows = new List<AcceuilAlerte>();

            // Each alert needs its own permission, the same ones Compose uses to decide whether
            // the alerts card is shown.
            var canLots = _security.CanExecute("Lots", "Read");
            var canPerimes = _security.CanExecute("ProduitsPerimes", "Read");
            var canChifa = _security.CanExecute("RejetsChifa", "Corriger");
            var canCreances = _security.CanExecute("Creances", "Read");

            Add(rows, canLots, ruptures, "rupture", "produits en rupture", AlerteSeverite.Danger, LotsViewModel.AppCommand);
            Add(rows, canPerimes, perimes, "perimes", "lots périmés en stock", AlerteSeverite.Danger, ProduitsPerimesViewModel.AppCommand);
            // Expired and near-expiry lots share one permission and one target screen but get
            // separate alerts with different severities.
            Add(rows, canPerimes, proches, "proches", "lots proches péremption", AlerteSeverite.Warning, ProduitsPerimesViewModel.AppCommand);
            Add(rows, canChifa, rejets, "rejets", "rejets CHIFA à corriger", AlerteSeverite.Warning, RejetsChifaViewModel.AppCommand);
            Add(rows, canCreances, echues, "echues", "factures fournisseur échues", AlerteSeverite.Info, CreancesViewModel.AppCommand);

            // Sorted by the severity enum's value, highest first, then by count, largest first, so
            // among equal severities the biggest problem comes first.
            foreach (var r in rows.OrderByDescending(r => r.Severite).ThenByDescending(r => r.Compte))
                Alertes.Add(r);

            HasAlertes = Alertes.Count > 0;
        }

        /// <summary>
        /// Adds a row only when the permission is granted and the count is positive; zero or
        /// negative counts produce no alert.
        /// </summary>
        private static void Add(List<AcceuilAlerte> rows, bool granted, int count, string cle, string libelle, AlerteSeverite sev, ICommand nav)
        {
            if (granted && count > 0)
            {
                rows.Add(new AcceuilAlerte
                {
                    Cle = cle,
                    Compte = count,
                    Libelle = libelle,
                    Severite = sev,
                    NavigateCommand = nav,
                });
            }
        }

        private void RefreshSessionState()
        {
            // Prefers the entity shown by the session view model and falls back to the static
            // session held by PrincipalViewModel.
            var session = _session.DisplayedEntity as SessionSet ?? PrincipalViewModel.SessionCaisse;
            IsSessionOpen = session != null;
            if (session != null)
            {
                // Only a UTC-kind time is converted; Local and Unspecified values are shown as
                // stored.
                var od = session.DateOuverture.Kind == System.DateTimeKind.Utc ? session.DateOuverture.ToLocalTime() : session.DateOuverture;
                SessionDepuis = od.ToString("HH:mm", Fr);
                // The object kept since the opening is never read again, while the database rules
                // add each payment to its theoretical amounts: they come from the session's row.
                // A failed read keeps the kept object's figures.
                var enBase = session;
                // This database read is synchronous and runs on whichever thread calls
                // RefreshSessionState, usually the UI thread through Dispatch.
                try { enBase = _repo.GetSession(session.Id) ?? session; } catch { }
                EspecesCaisse = enBase.MontantTheorique;
                TpeCaisse = enBase.MontantTheoriqueTPE;
            }
            else
            {
                SessionDepuis = string.Empty;
                EspecesCaisse = 0;
                TpeCaisse = 0;
            }
        }

        private void OnSecurityChanged(object? sender, System.EventArgs e)
            => Dispatch(async () => { Compose(); if (HasDonnees) await LoadAsync(); });

        private void OnSessionPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change of the displayed session matters; other property changes of the
            // session view model are ignored.
            if (e.PropertyName == nameof(SessionViewModel.DisplayedEntity))
                Dispatch(RefreshSessionState);
        }

        /// <summary>
        /// A session closing elsewhere clears the cash card without waiting for the next load.
        /// </summary>
        private void OnSessionCloture(object? sender, System.EventArgs e) => Dispatch(RefreshSessionState);

        /// <summary>
        /// Catches every exception from the query and returns the fallback, so the caller cannot
        /// tell a failure from an empty result.
        /// </summary>
        private static async Task<T> SafeAsync<T>(Func<Task<T>> f, T fallback)
        {
            try
            {
                return await f();
            }
            catch
            {
                return fallback;
            }
        }

        private static void Dispatch(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // Runs inline when there is no application dispatcher or the caller is already on the
            // UI thread.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return;
            }
            // Invoke blocks the caller until the action ends; with an async lambda it returns as
            // soon as the lambda reaches its first incomplete await.
            dispatcher.Invoke(action);
        }

        private static string Capitalize(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            // The French long date starts with a lowercase weekday, for example "mardi", which
            // becomes "Mardi".
            return char.ToUpper(s[0], Fr) + s.Substring(1);
        }

        private static string BuildInitiales(string? prenom, string? nom)
        {
            // Uses the first non-space letter of each part, or a space when the part is null or
            // blank.
            var premiere = !string.IsNullOrWhiteSpace(prenom) ? char.ToUpper(prenom.Trim()[0]) : ' ';
            var seconde = !string.IsNullOrWhiteSpace(nom) ? char.ToUpper(nom.Trim()[0]) : ' ';
            // Trim drops the placeholder space, so a missing first or last name leaves a single
            // letter, and both missing leave an empty string.
            var initiales = $"{premiere}{seconde}".Trim();
            // An empty result shows "?", the same value the field holds before any user is
            // applied.
            return string.IsNullOrEmpty(initiales) ? "?" : initiales;
        }

        /// <summary>
        /// Navigation vers l'accueil via la vue principale.
        /// </summary>
        private static void AppCommandAction()
            => Application.Current?.Dispatcher.InvokeAsync(() => PrincipalViewModel.Current?.AfficherAccueil());

        /// <summary>
        /// Settable static command used by the navigation; its Resource and Action match the
        /// SecureResource attribute on the class.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(AppCommandAction)
        {
            Caption = "Page d'accueil",
            ToolTip = "Affiche la page d'accueil : indicateurs du jour, vues fréquentes, actions rapides et alertes",
            Icon1Path = "pack://application:,,,/Ressources/Icons/PageAcceuilSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/PageAcceuilSidebar2.png",
            Resource = "Acceuil",
            Action = "Read",
        };

        private void RebuildVuesFrequentes()
        {
            // Indexed by key for the permission check and the tile lookup; a repeated key keeps
            // the last catalog entry.
            var catalogue = new Dictionary<string, PrincipalViewModel.CommandSearchItem>();
            foreach (var ci in PrincipalViewModel.CommandCatalog)
                catalogue[ci.Key] = ci;

            // A screen counts only if its key is in the current catalog with a command, and it
            // either has no resource or the user may run its action, Read by default.
            bool droitSur(string cle)
                => catalogue.TryGetValue(cle, out var ci) && ci.Command != null
                   && (string.IsNullOrWhiteSpace(ci.Resource) || _security.CanExecute(ci.Resource, ci.Action ?? "Read"));

            // X ecrans les plus ouverts pour l'utilisateur, RBAC + catalogue courants
            var top = VuesFrequentesStore.Default.Top(_security.CurrentUserId ?? 0, NbVuesFrequentes, droitSur);

            // The first entry's score is the reference, floored at 0.0001 so the division below
            // never uses zero; an empty list uses 1.0.
            double max = top.Count > 0 ? System.Math.Max(top[0].Item2.Score, 0.0001) : 1.0;
            var now = DateTime.Now;

            VuesFrequentes.Clear();
            int rang = 0;
            foreach (var (cle, u) in top)
            {
                var ci = catalogue[cle];
                VuesFrequentes.Add(new VueFrequente
                {
                    Rang = ++rang,
                    Caption = ci.Caption,
                    Groupe = ci.Group,
                    Icon1Path = ci.Icon1Path,
                    Command = ci.Command,
                    Ouvertures = u.Ouvertures,
                    Usage = $"{u.Ouvertures} ouverture{(u.Ouvertures > 1 ? "s" : "")} · {Depuis(u.Derniere, now)}",
                    // mosaique adaptative : poids relatif au plus frequent, borne
                    Poids = System.Math.Clamp(u.Score / max, 0.06, 1.00),
                });
            }

            // The flag lets the view hide the section when the user has no usage history or no
            // right to any listed screen.
            HasVuesFrequentes = VuesFrequentes.Count > 0;
        }

        /// <summary>Libelle de recence lisible ("à l'instant", "il y a 2 h", "hier"...).</summary>
        public static string Depuis(DateTime quand, DateTime now)
        {
            // A future time gives a negative gap, which is below one minute and shows "à
            // l'instant".
            var ecart = now - quand;
            if (ecart.TotalMinutes < 1) return "à l'instant";
            if (ecart.TotalMinutes < 60) return $"il y a {(int)ecart.TotalMinutes} min";
            // Within the same calendar day but over an hour: a gap of 3 h 20 shows "il y a 3 h",
            // the hours being truncated.
            if (quand.Date == now.Date) return $"il y a {(int)ecart.TotalHours} h";
            // Based on calendar days, not elapsed time: 23:30 seen at 01:00 the next day is only
            // 90 minutes old but shows "hier".
            if (quand.Date == now.Date.AddDays(-1)) return "hier";
            // Two to six calendar days back show a day count; a week or more shows the day and
            // month.
            if ((now.Date - quand.Date).TotalDays < 7) return $"il y a {(int)(now.Date - quand.Date).TotalDays} j";
            return quand.ToString("'le' dd/MM", Fr);
        }

        private void BuildQuickActions()
        {
            // Picks "create" commands by caption prefix; the case-insensitive "Nouvel" also
            // matches captions starting with "Nouvelle".
            var actions = PrincipalViewModel.CommandCatalog
                .Where(c => c.Command != null
                            && !string.IsNullOrWhiteSpace(c.Caption)
                            && c.Caption!.StartsWith("Nouvel", System.StringComparison.OrdinalIgnoreCase)
                            && (string.IsNullOrWhiteSpace(c.Resource) || _security.CanExecute(c.Resource!, c.Action ?? "Read")))
                .Select(c => c.Command!)
                .Take(8)
                .ToList();

            QuickActions = actions;
            ShowQuickActions = actions.Count > 0;
        }

        // Compose la visibilite des widgets et des KPIs a partir des permissions RBAC.
        private void Compose()
        {
            // The sales, profit and sales-count tiles are tied to the admin session alone, not to
            // a permission.
            IsAdmin = _security.IsAdminSession;
            int uid = _security.CurrentUserId ?? 0;

            bool donnees = IsAdmin;
            ShowCa = donnees;
            ShowBenefice = donnees;
            ShowVentes = donnees;
            // Especes JE : lie a la session de caisse du poste principal. Sur un poste
            // satellite, la carte ne s'affiche pas.
            ShowEspeces = !PosteContext.IsRattache && _security.CanExecute("JournalVentes", "VoirTotalSession");
            // Any identified user sees their own sales tile, whatever their permissions.
            ShowMesVentes = uid > 0;

            // Session : lecture de l'etat ; ouverture/cloture conditionnees.
            // Meme regle que pour Especes JE : la session de caisse (ouverture /
            // fermeture) ne concerne que le poste principal, un satellite
            // n'y touche pas et n'a aucun acces a cette fonction.
            CanOuvrirSession = !PosteContext.IsRattache && _security.CanExecute("JournalCaisses", "Ouvrir");
            CanFermerSession = !PosteContext.IsRattache && _security.CanExecute("JournalCaisses", "Fermer");
            // The session card needs the main station plus an open, close or read right; a
            // satellite station never shows it.
            ShowSession = !PosteContext.IsRattache && (CanOuvrirSession || CanFermerSession || _security.CanExecute("JournalCaisses", "Read"));

            ShowAssistant = _security.CanExecute("Assistant", "Read");

            ShowAlertesCard = _security.CanExecute("Lots", "Read")
                              || _security.CanExecute("ProduitsPerimes", "Read")
                              || _security.CanExecute("RejetsChifa", "Corriger")
                              || _security.CanExecute("Creances", "Read");

            // HasDonnees is the gate used by ActiverAsync and OnSecurityChanged: when false, no
            // data is loaded at all.
            ShowKpis = ShowCa || ShowBenefice || ShowVentes || ShowEspeces || ShowMesVentes;
            HasDonnees = ShowKpis || ShowAlertesCard;

            // Both lists depend on the current permissions, so they are rebuilt each time
            // visibility is recomputed.
            BuildQuickActions();
            RebuildVuesFrequentes();
        }

        private void Dispose(bool disposing)
        {
            // Makes Dispose idempotent so the handlers are detached only once.
            if (_disposed)
                return;
            _disposed = true;
            _security.SecurityChanged -= OnSecurityChanged;
            _session.PropertyChanged -= OnSessionPropertyChanged;
            // The static events would otherwise keep this instance reachable and keep calling its
            // handlers after the page is gone.
            SessionViewModel.SessionClotureEvent -= OnSessionCloture;
            PrincipalViewModel.AccueilAffiche -= OnAccueilAffiche;
            VuesFrequentesStore.Default.Modifie -= OnVuesFrequentesModifiees;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // Tells the runtime that no finalizer needs to run for this object.
            System.GC.SuppressFinalize(this);
        }
    }
}
