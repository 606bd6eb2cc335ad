/*
 * Builds the CHIFA statistics dashboard for a date range: the constructor defaults the range to
 * the current year and wires quick-range commands, each setting Du/Au and calling LoadAsync.
 * LoadAsync starts eleven repository queries at once, each wrapped by SafeAsync so a failing query
 * yields an empty default instead of an exception. Once all have finished, it fills the month
 * axis, computes bar widths and percentages, assigns every bound collection in one dispatcher call
 * and hands a summary builder to Synthese. _isLoading and _reloadPending are shared between
 * overlapping LoadAsync calls so that only one load runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.CHIFA.Statistiques;

[SecureResource( "ChifaStatistiques")]
public class ChifaStatistiquesViewModel : BindableBase, INavigationAware
{
    /// <summary>Icône de la tuile (sidebar « Statistiques CHIFA », pack URI WPF).</summary>
    private const string SidebarIcon = "pack://application:,,,/Ressources/Icons/ChifaStatsSidebar1.png";

    private readonly ChifaStatistiquesRepository _repo;

    // ===================== Période =====================
    private DateTime? _du, _au;
    /// <summary>
    /// Changing either bound also raises PeriodeLabel, so the label shown with the figures follows
    /// the range, including the adjustment LoadAsync makes to Du.
    /// </summary>
    public DateTime? Du { get => _du; set { if (SetProperty(ref _du, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }
    public DateTime? Au { get => _au; set { if (SetProperty(ref _au, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }
    public string PeriodeLabel => $"{Du:dd/MM/yyyy} – {Au:dd/MM/yyyy}";

    public SyntheseViewModel Synthese { get; } = new("Statistiques CHIFA");

    private bool _isLoading;
    /// <summary>
    /// Set when LoadAsync is called during a running load; several such calls collapse into a
    /// single reload after the current one.
    /// </summary>
    private bool _reloadPending;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    private bool _isEmpty;
    public bool IsEmpty { get => _isEmpty; set => SetProperty(ref _isEmpty, value); }

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand CeMoisCommand { get; }
    public DelegateCommand CetteAnneeCommand { get; }
    public DelegateCommand AnneePrecedenteCommand { get; }
    public DelegateCommand DouzeMoisCommand { get; }

    // ===================== Données (UI) =====================
    private ChifaStatsSummary _summary = new();
    public ChifaStatsSummary Summary { get => _summary; set => SetProperty(ref _summary, value); }

    private List<MoisStat> _mensuel = new();
    public List<MoisStat> Mensuel { get => _mensuel; set => SetProperty(ref _mensuel, value); }

    private List<CentreStat> _centres = new();
    public List<CentreStat> Centres { get => _centres; set => SetProperty(ref _centres, value); }

    private List<MedicamentStat> _topMedicaments = new();
    public List<MedicamentStat> TopMedicaments { get => _topMedicaments; set => SetProperty(ref _topMedicaments, value); }

    private List<TauxStat> _taux = new();
    public List<TauxStat> Taux { get => _taux; set => SetProperty(ref _taux, value); }

    private List<TypeBenefStat> _typesBeneficiaires = new();
    public List<TypeBenefStat> TypesBeneficiaires { get => _typesBeneficiaires; set => SetProperty(ref _typesBeneficiaires, value); }

    private CmStat _cm = new();
    public CmStat Cm { get => _cm; set => SetProperty(ref _cm, value); }

    private List<MotifRejetStat> _motifsRejet = new();
    public List<MotifRejetStat> MotifsRejet { get => _motifsRejet; set => SetProperty(ref _motifsRejet, value); }

    private List<BordereauEtatStat> _bordereaux = new();
    public List<BordereauEtatStat> Bordereaux { get => _bordereaux; set => SetProperty(ref _bordereaux, value); }

    private List<PrescripteurStat> _topPrescripteurs = new();
    public List<PrescripteurStat> TopPrescripteurs { get => _topPrescripteurs; set => SetProperty(ref _topPrescripteurs, value); }

    private List<ClientStat> _topClients = new();
    public List<ClientStat> TopClients { get => _topClients; set => SetProperty(ref _topClients, value); }

    public ChifaStatistiquesViewModel(ChifaStatistiquesRepository repository)
    {
        _repo = repository;
        var now = DateTime.Today;
        _du = new DateTime(now.Year, 1, 1);
        _au = now;

        // Only Refresh is disabled while loading, through ObservesProperty on IsLoading; the range
        // commands stay enabled and rely on the _reloadPending path in LoadAsync.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading).ObservesProperty(() => IsLoading);
        CeMoisCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today));
        CetteAnneeCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today));
        // The previous calendar year in full, from 1 January to 31 December of Today.Year - 1.
        AnneePrecedenteCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year - 1, 1, 1), new DateTime(DateTime.Today.Year - 1, 12, 31)));
        // The first of the month eleven months back plus the current month gives twelve whole
        // calendar months on the axis, e.g. from 01/04 of last year to 15/03 today.
        DouzeMoisCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-11), DateTime.Today));
    }

    /// <summary>
    /// Both bounds are set before loading, so the reload reads the new range; if a load is already
    /// running, the call only marks a pending reload.
    /// </summary>
    private async Task SetRangeAsync(DateTime du, DateTime au)
    {
        Du = du;
        Au = au;
        await LoadAsync();
    }

    private static readonly string[] MoisFr = { "Janv", "Févr", "Mars", "Avr", "Mai", "Juin", "Juil", "Août", "Sept", "Oct", "Nov", "Déc" };

    // ===================== Chargement =====================
    private async Task LoadAsync()
    {
        // Re-entry guard: a second call while a load is running marks a reload that runs once the
        // current load ends, so quick-range buttons pressed during a load still reload the new Du/Au.
        if (IsLoading) { _reloadPending = true; return; }
        // IsLoading is set before the first await, so a second call arriving during the queries
        // always sees it and takes the pending path.
        IsLoading = true;
        try
        {
            // Du is passed through FormuleOfficine.ClampDuBi and written back, so the property and
            // PeriodeLabel show the adjusted start; a null bound falls back to Today below.
            Du = FormuleOfficine.ClampDuBi(Du);
            var du = (Du ?? DateTime.Today).Date;
            var auInclusive = (Au ?? DateTime.Today).Date;
            // The day after Au at midnight, so a half-open range [du, auExclusive) covers all of
            // Au's last day; e.g. Au on the 15th gives the 16th at 00:00.
            var auExclusive = auInclusive.AddDays(1);

            // Toutes les sections lancées en parallèle (chaque section isolée : un
            // échec renvoie une valeur vide, l'écran reste utilisable).
            var summaryT = SafeAsync(() => _repo.GetSummaryAsync(du, auExclusive), new ChifaStatsSummary());
            var mensuelT = SafeAsync(() => _repo.GetMensuelAsync(du, auExclusive), new List<MoisStat>());
            var centresT = SafeAsync(() => _repo.GetCentresAsync(du, auExclusive, 15), new List<CentreStat>());
            var medsT = SafeAsync(() => _repo.GetTopMedicamentsAsync(du, auExclusive, 20), new List<MedicamentStat>());
            var tauxT = SafeAsync(() => _repo.GetTauxAsync(du, auExclusive), new List<TauxStat>());
            var typesT = SafeAsync(() => _repo.GetTypesBeneficiairesAsync(du, auExclusive), new List<TypeBenefStat>());
            var cmT = SafeAsync(() => _repo.GetControleMedicalAsync(du, auExclusive), new CmStat());
            var motifsT = SafeAsync(() => _repo.GetMotifsRejetAsync(du, auExclusive, 8), new List<MotifRejetStat>());
            var bordT = SafeAsync(() => _repo.GetBordereauxAsync(du, auExclusive), new List<BordereauEtatStat>());
            var prescT = SafeAsync(() => _repo.GetTopPrescripteursAsync(du, auExclusive, 15), new List<PrescripteurStat>());
            var clientsT = SafeAsync(() => _repo.GetTopClientsAsync(du, auExclusive, 15), new List<ClientStat>());

            // SafeAsync never rethrows, so WhenAll completes and each Result below is read from an
            // already completed task without blocking.
            await Task.WhenAll(summaryT, mensuelT, centresT, medsT, tauxT, typesT, cmT, motifsT, bordT, prescT, clientsT);

            var summary = summaryT.Result;
            // The month axis receives the inclusive end date, because it works on whole months and
            // not on the query bound.
            var mensuel = BuildMonthAxis(du, auInclusive, mensuelT.Result);
            var centres = centresT.Result;
            var meds = medsT.Result;
            var taux = tauxT.Result;
            var types = typesT.Result;
            var cm = cmT.Result;
            var motifs = motifsT.Result;
            var bordereaux = bordT.Result;
            var prescripteurs = prescT.Result;
            var clients = clientsT.Result;

            // Normalisation des barres (largeur en pixels relative au max de la section).
            var maxMois = mensuel.Count > 0 ? mensuel.Max(m => (double)m.Total) : 0;
            foreach (var m in mensuel)
            {
                // Both bars are scaled against the largest Total, so a Cnas bar stays comparable
                // to the totals; e.g. a max Total of 200 and Cnas of 50 gives 50/200*130 = 32.5
                // px.
                m.BarWidth = maxMois > 0 ? (double)m.Total / maxMois * 130.0 : 0;
                m.BarWidthCnas = maxMois > 0 ? (double)m.Cnas / maxMois * 130.0 : 0;
            }
            // Percentages are taken against the summary's TotalFacture rather than the section
            // sum, so a section limited to its top 15 rows can add up to less than 100.
            ScaleAndPct(centres, c => (double)c.Total, (c, w) => c.BarWidth = w, (c, p) => c.Pct = p, (double)summary.TotalFacture);
            ScaleAndPct(taux, t => (double)t.Total, (t, w) => t.BarWidth = w, (t, p) => t.Pct = p, (double)summary.TotalFacture);
            ScaleAndPct(types, t => (double)t.Montant, (t, w) => t.BarWidth = w, (t, p) => t.Pct = p, (double)summary.TotalFacture);
            Scale(meds, x => (double)x.Montant, (x, w) => x.BarWidth = w);
            Scale(motifs, x => x.Nb, (x, w) => x.BarWidth = w);
            Scale(bordereaux, x => x.Nb, (x, w) => x.BarWidth = w);
            Scale(prescripteurs, x => x.Nb, (x, w) => x.BarWidth = w);
            Scale(clients, x => (double)x.Montant, (x, w) => x.BarWidth = w);
            // Barres du CM (largeur max 220 px, taux 0–100).
            cm.BarAccord = cm.TauxAccord / 100.0 * 220.0;
            // Rates run from 0 to 100, so a TauxRejet of 25 gives 25/100*220 = 55 px.
            cm.BarRejet = cm.TauxRejet / 100.0 * 220.0;

            // All bound properties are assigned inside one Invoke on the application dispatcher,
            // so the view receives the new sections together on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Summary = summary;
                Mensuel = mensuel;
                Centres = centres;
                TopMedicaments = meds;
                Taux = taux;
                TypesBeneficiaires = types;
                Cm = cm;
                MotifsRejet = motifs;
                Bordereaux = bordereaux;
                TopPrescripteurs = prescripteurs;
                TopClients = clients;
                // An empty state is decided only from the invoice count, not from the other
                // sections.
                IsEmpty = summary.NbFactures == 0;
            });
            // Synthese receives the summary as a builder delegate together with the period label,
            // rather than a finished result; types and clients are not passed to it.
            Synthese.Publier(() => ChifaStatistiquesSynthese.Construire(summary, mensuel, centres, meds, taux,
                cm, motifs, bordereaux, prescripteurs,
                du, auInclusive, DateTime.Today), PeriodeLabel);
        }
        finally
        {
            IsLoading = false;
            // IsLoading is cleared first so the pending reload passes the guard; it runs even when
            // this load threw and uses whatever Du/Au hold now.
            if (_reloadPending) { _reloadPending = false; await LoadAsync(); }
        }
    }

    private static async Task<T> SafeAsync<T>(Func<Task<T>> f, T fallback)
    {
        // Any exception from the query, including one thrown before its task is returned, yields
        // the fallback, so one failing section leaves the others displayed.
        try { return await f(); }
        catch { return fallback; }
    }

    /// <summary>Axe des barres mensuelles : tous les mois de la période affichés même à 0
    /// → les trous (mois sans dépôt) sont visibles au lieu d'être serrés.</summary>
    private static List<MoisStat> BuildMonthAxis(DateTime du, DateTime au, List<MoisStat> data)
    {
        // ToDictionary throws if the data holds the same (Annee, Mois) pair twice; this call is
        // outside SafeAsync.
        var byKey = data.ToDictionary(d => (d.Annee, d.Mois));
        var res = new List<MoisStat>();
        var cur = new DateTime(du.Year, du.Month, 1);
        var end = new DateTime(au.Year, au.Month, 1);
        int guard = 0;
        // The guard stops after 36 months, so a longer range shows only its first 36 months; when
        // du's month is after au's, the axis is empty.
        while (cur <= end && guard++ < 36)
        {
            if (byKey.TryGetValue((cur.Year, cur.Month), out var m))
            {
                // Rows returned by the repository are reused and relabelled, and months missing
                // from the data get a new MoisStat with only the year, month and label set.
                m.Label = MonthLabel(cur);
                res.Add(m);
            }
            else
                res.Add(new MoisStat { Annee = cur.Year, Mois = cur.Month, Label = MonthLabel(cur) });
            cur = cur.AddMonths(1);
        }
        return res;
    }
    /// <summary>
    /// The year is written as its last two digits with zero padding, e.g. March of a year ending in
    /// 07 gives "Mars 07".
    /// </summary>
    private static string MonthLabel(DateTime d) => $"{MoisFr[d.Month - 1]} {d.Year % 100:00}";

    private static void Scale<T>(IReadOnlyList<T> items, Func<T, double> val, Action<T, double> setBar, double maxPx = 160)
    {
        var max = items.Count > 0 ? items.Max(val) : 0;
        // Widths are relative to the section's largest value: values 50, 100 and 25 with the
        // default 160 px give 80, 160 and 40; an empty list or a zero maximum gives 0 widths.
        foreach (var it in items) setBar(it, max > 0 ? val(it) / max * maxPx : 0);
    }

    private static void ScaleAndPct<T>(IReadOnlyList<T> items, Func<T, double> val, Action<T, double> setBar, Action<T, double> setPct, double total, double maxPx = 160)
    {
        var max = items.Count > 0 ? items.Max(val) : 0;
        foreach (var it in items)
        {
            setBar(it, max > 0 ? val(it) / max * maxPx : 0);
            // The percentage uses the given total, not the maximum: a value of 25 against a total
            // of 200 gives 12.5.
            setPct(it, total > 0 ? val(it) / total * 100 : 0);
        }
    }

    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Loads only when nothing is displayed yet; after a load whose range spans at least one
        // month Mensuel is non-empty, so returning to the tab keeps the current figures until
        // Refresh or a range command.
        if (Summary == null || (Summary.NbFactures == 0 && Mensuel.Count == 0))
            await LoadAsync();
    }
    /// <summary>
    /// Returning true lets the region reuse this instance when the view is requested again, which
    /// keeps the loaded data.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption = "Statistiques CHIFA",
        Icon1Path = "pack://application:,,,/Ressources/Icons/ChifaStatsSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/ChifaStatsSidebar2.png",
        ToolTip = "Ouvre le tableau de bord des statistiques CHIFA (CA, centres, taux, rejets)"
    };

    private static async Task AppCommandAction()
    {
        // Navigation to the view goes through the dispatcher, because the static command can run
        // from any thread and RequestNavigate updates the UI region.
        await Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "ChifaStatistiquesView"));
    }
}
