using Microsoft.EntityFrameworkCore;
using Prism.Events;
using Prism.Mvvm;
using DalvoNo.Models;
using DalvoNo.Modules.Core.AI;
using DalvoNo.Modules.Employes;
using DalvoNo.Core.Security.Services;
using System.Windows;
using System.Windows.Threading;

namespace DalvoNo.Modules.Taches.Poste;

/// <summary>
/// Tient « Mes tâches » au courant, et fait surgir la fenêtre quand il le faut.
/// </summary>
/// <remarks>
/// <para>
/// Un minuteur (<see cref="Cadence"/>) relit le compte des tâches du poste courant,
/// alimentant l'indication de la barre de tâches. Il guette aussi les rappels : un
/// rappel échu fait surgir la fenêtre. Un tour sur deux, le moteur passe les
/// périodicités échues quand un relais est nécessaire.
/// </para>
/// <para>
/// <c>TachesReglages.Actives</c> est relue à chaque tour : quand l'interrupteur
/// retombe, la bande se vide et la fenêtre se ferme.
/// </para>
/// </remarks>
public sealed partial class TachesPosteService : BindableBase
{
    // Le minuteur ne recompte que le poste courant : le tenir à la minute garde la
    // lecture légère, et tout changement de tâche ou d'employé ramène le compte aussitôt.
    private static readonly TimeSpan Cadence = TimeSpan.FromMinutes(1);

    private readonly ISecurityService _securite;
    private readonly IEventAggregator _ea;
    private readonly IAIService? _ia;
    private DispatcherTimer? _minuteur;
    private bool _demarre;
    /// <summary>
    /// Set while a tick runs. DispatcherTimer keeps firing during awaits, and without this flag two
    /// passes could overlap.
    /// </summary>
    private bool _occupe;
    private int _tour;
    private MoteurTaches? _moteurRelais;
    private bool _actif;
    private MesTachesWindow? _fenetre;
    private MesTachesViewModel? _vm;

    /// <summary>
    /// Suspend les surgissements de rappel jusqu'à ce délai : « plus tard » les
    /// met en sourdine quelque temps. Le compte de la barre de tâches, lui, reste
    /// à jour — seul le surgissement dépend de cette suspension.
    /// </summary>
    public void SuspendreRappels(TimeSpan duree) => _rappelsSuspendusJusqua = DateTime.Now + duree;

    public bool RappelsSuspendus => DateTime.Now < _rappelsSuspendusJusqua;

    private readonly TachesLectures _lectures = new();

    /// <summary>Les tâches ne se lisent pas seulement : la fenêtre s'en sert pour les traiter.</summary>
    private readonly TachesService _service = new();

    /// <summary>Qui signe le travail du poste courant.</summary>
    private int? _employeCourant;

    /// <summary>Où en était l'horloge au plus récent passage — le repère des rappels.</summary>
    private DateTime _repereRappels = DateTime.Now;

    public TachesPosteService(ISecurityService securite, IEventAggregator ea, IAIService? ia = null)
    {
        _securite = securite;
        _ea = ea;
        _ia = ia;

        // Le service écrit, donc propage : la bande se recompte aussitôt, sans attendre le minuteur.
        TachesService.TacheModifiee += _ => RecompterAsync();
    }

    public static TachesPosteService? Courant { get; private set; }

    private int _total;
    public int Total
    {
        get => _total;
        private set
        {
            if (SetProperty(ref _total, value))
            {
                RaisePropertyChanged(nameof(Visible));
                RaisePropertyChanged(nameof(Libelle));
            }
        }
    }

    private int _urgentes;
    public int Urgentes
    {
        get => _urgentes;
        private set
        {
            if (SetProperty(ref _urgentes, value))
                RaisePropertyChanged(nameof(Libelle));
        }
    }

    public bool Visible => Total > 0;

    /// <summary>L'indication de la barre de tâches : « 📋 3 tâches », avec l'urgente comptée à part.</summary>
    public string Libelle => Urgentes > 0
        ? $"📋 {CompteRenduTaches.Pluriel(Total, "tâche")} · {CompteRenduTaches.Pluriel(Urgentes, "urgente")}"
        : $"📋 {CompteRenduTaches.Pluriel(Total, "tâche")}";

    // ------------------------------------------------------------------ démarrage

    public void Demarrer()
    {
        // This makes a second call do nothing, so there is no double subscription and no second
        // timer.
        if (_demarre) return;
        _demarre = true;
        Courant = this;

        _ea.GetEvent<EmployeChangedPubSubEvent>().Subscribe(
            args => _ = SurChangementEmployeAsync(args),
            ThreadOption.UIThread, keepSubscriberReferenceAlive: true);

        _minuteur = new DispatcherTimer { Interval = Cadence };
        _minuteur.Tick += async (_, _) => await TicAsync();
        _minuteur.Start();

        // Le premier comptage attend que la session soit installée : pas de poste
        // avant qu'on sache qui est connecté.
        _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(20));
            _employeCourant = EmployeCourant();
            await RelireActivationAsync();
            if (!_actif) return;
            await RecompterAsync();
            await AfficherSiUtileAsync(activer: false);
        });
    }

    private int? EmployeCourant()
        => _securite.IsAdminSession ? null : _securite.CurrentUserId;

    private async Task SurChangementEmployeAsync(EmployeChangedArgs args)
    {
        // Un changement d'employé manqué se rattrape au prochain passage.
        try
        {
            // The previous employee is passed on when the presence is signed, alongside the new
            // one.
            var precedent = _employeCourant;
            _employeCourant = args.Employe?.Id;
            _prenomCourant = args.Employe?.Prenom;
            // Inactif : on tient l'employé de poste mais ni base ni affichage — la
            // réactivation passe par le tour de minuterie qui relit l'interrupteur.
            if (!_actif) return;

            await SignerPresenceAsync(_employeCourant, precedent);
            // Reminders that came due before the switch are not shown to the new employee; only
            // those after this moment are.
            _repereRappels = DateTime.Now;
            await RecompterAsync();

            // Si la fenêtre est déjà ouverte, sa liste suit le changement d'employé.
            if (_fenetre is not null && _vm is not null)
                await _vm.ChargerAsync(_employeCourant, _prenomCourant);
            else
                await AfficherSiUtileAsync(activer: false);
        }
        catch (Exception)
        {
        }
    }

    // ------------------------------------------------------------------ la boucle

    private DateTime _rappelsSuspendusJusqua = DateTime.MinValue;
    private string? _prenomCourant;

    private async Task TicAsync()
    {
        if (_occupe) return;
        _occupe = true;
        try
        {
            // The turn count advances even when the switch is off, so "one turn in two" counts
            // ticks, not active turns.
            _tour++;

            // L'interrupteur se relit chaque tour, la fenêtre fermée ou non : fermer le
            // post-it ne doit pas éteindre le suivi.
            if (!await RelireActivationAsync()) return;

            if (_employeCourant is { } id)
                await SignerPresenceAsync(id, null);

            await RecompterAsync();
            await RappelsAsync();

            // Le relais du moteur — un tour sur deux.
            if (_tour % 2 == 0)
                await RelaisMoteurAsync();
        }
        catch (Exception)
        {
        }
        finally
        {
            _occupe = false;
        }
    }

    /// <summary>
    /// Relit l'interrupteur ; s'il vient de s'éteindre, la bande se vide et la
    /// fenêtre se ferme. Renvoie s'il est actif.
    /// </summary>
    public async Task<bool> RelireActivationAsync()
    {
        bool actif;
        try
        {
            actif = await TachesReglages.ActivesAsync(() => new AppDbContext());
        }
        catch
        {
            // An unreachable database leaves the band and the window as they were; nothing is
            // closed on a read failure.
            return _actif; // base injoignable : on garde l'état connu
        }

        var etaitActif = _actif;
        _actif = actif;

        // The band is emptied only on the on-to-off transition; a switch that stays off does
        // nothing more.
        if (!actif && etaitActif)
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Total = 0;
                Urgentes = 0;
                FermerFenetre();
            });
        }

        return actif;
    }

    // --------------------------------------------------------- le compte

    public async Task RecompterAsync()
    {
        // Inactif : aucun compte tenu, la bande reste vide.
        if (!_actif) return;

        try
        {
            var (total, urgentes) = await _lectures.CompterMesTachesAsync(_employeCourant);
            // Total and Urgentes are bound in the UI, so they are assigned on the UI thread.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Total = total;
                Urgentes = urgentes;
            });
        }
        catch
        {
            // Lecture manquée : le prochain tour recompte.
        }
    }

    /// <summary>Les rappels échus depuis le passage précédent font surgir la fenêtre.</summary>
    private async Task RappelsAsync()
    {
        // « Plus tard » a mis les rappels en sourdine : le repère n'avance pas, et ils
        // seront montrés quand la sourdine tombe.
        if (RappelsSuspendus) return;

        // The mark advances before the read, so each interval is read once, from the previous mark
        // up to now.
        var depuis = _repereRappels;
        _repereRappels = DateTime.Now;

        var rappels = await _lectures.RappelsDepuisAsync(_employeCourant, depuis);
        if (rappels.Count == 0) return;

        await AfficherAsync(activer: false, rappel: true);
        _vm?.MarquerRappels(rappels);
    }

    /// <summary>Relais : le moteur passe les périodicités échues quand la base le demande.</summary>
    private async Task RelaisMoteurAsync()
    {
        Func<AppDbContext> db = () => new AppDbContext();
        if (!await MoteurTaches.RelaisNecessaireAsync(db, DateTime.Now)) return;

        // The engine is built on first need and reused on later relays.
        _moteurRelais ??= new MoteurTaches(db, null, null, null, null);
        // The pass runs off the UI thread so the timer and the window stay responsive.
        await Task.Run(() => _moteurRelais.PasserAsync(DateTime.Now, false));
    }

    /// <summary>La fenêtre se montre dès qu'il y a du travail pour le poste courant.</summary>
    private async Task AfficherSiUtileAsync(bool activer)
    {
        var (total, _) = await _lectures.CompterMesTachesAsync(_employeCourant);
        // An empty list never opens the window on its own; only a click or a reminder shows it
        // then.
        if (total > 0) await AfficherAsync(activer, rappel: false);
    }

    /// <summary>
    /// Clic de la barre de tâches ou appel externe : la fenêtre s'ouvre et passe au premier plan.
    /// </summary>
    public async void Ouvrir()
    {
        try
        {
            await AfficherAsync(activer: true, rappel: false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Crée la fenêtre au besoin, recharge sa liste pour l'employé courant et la
    /// ramène si elle était réduite.
    /// </summary>
    private async Task AfficherAsync(bool activer, bool rappel)
    {
        // When the switch is off, even an explicit open shows nothing.
        if (!_actif) return;
        if (_fenetre is null)
        {
            _vm = new MesTachesViewModel(_lectures, _service, _securite, _ia);
            // « Plus tard » suspend les surgissements et referme la fenêtre.
            _vm.SurPlusTard = () => { SuspendreRappels(TimeSpan.FromMinutes(30)); FermerFenetre(); };
            _fenetre = new MesTachesWindow(_vm);
            // Clearing both references on close lets the next display build a fresh window and
            // view model.
            _fenetre.Closed += (_, _) => { _fenetre = null; _vm = null; };
            await _vm.ChargerAsync(_employeCourant, _prenomCourant);
            // The window can be closed during the load (for example, through "Plus tard"), and
            // Closed then sets it to null.
            if (_fenetre is null) return;
            _fenetre.Show();
            // Placement comes after Show so the real size is known.
            _fenetre.PlacerEnHautADroite();
        }
        else
        {
            await _vm!.ChargerAsync(_employeCourant, _prenomCourant);
            if (_fenetre is null) return;
            if (_fenetre.WindowState == WindowState.Minimized)
                _fenetre.WindowState = WindowState.Normal;
        }

        if (rappel) _vm!.EstRappel = true;
        if (activer) _fenetre.Activate();
    }

    public static void FermerFenetre()
    {
        // Static, it acts on the running instance through Courant; it does nothing before
        // Demarrer.
        try { Courant?._fenetre?.Close(); }
        catch { }
    }
}
