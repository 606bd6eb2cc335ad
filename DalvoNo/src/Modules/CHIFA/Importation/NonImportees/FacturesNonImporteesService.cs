using System.Linq;
using System.Collections.Generic;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Security;
using DalvoNo.Core.Security.Services;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.CHIFA.Importation.NonImportees;

/// <summary>
/// Surveille, dans toute l'application, les factures CHIFA signées et non importées.
///
/// Sans ce signal, l'écart ne se voit que lors de la facturation de fin de mois, bien plus tard —
/// à ce moment-là, le stock et la trésorerie ont déjà dérivé.
///
/// Partagé avec la pastille du pied de fenêtre : celle-ci lit le même bilan et est prévenue des
/// nouvelles factures par <see cref="NouvellesFactures"/>.
/// </summary>
public sealed class FacturesNonImporteesService : BindableBase
{
    /// <summary>Passé à l'onglet CHIFA pour en ouvrir une fiche précise, sinon la liste complète.</summary>
    public const string ParametreNumFact = "NumFact";

    /// <summary>Passé à l'onglet CHIFA pour n'afficher que les factures non importées.</summary>
    public const string ParametreFiltre = "AImporter";

    /// <summary>Cinq minutes : assez court pour qu'une signature n'attende pas le lendemain, assez
    /// long pour ne pas interroger les bases sans raison.</summary>
    private static readonly TimeSpan Cadence = TimeSpan.FromMinutes(5);

    /// <summary>Premier passage, peu après le démarrage.</summary>
    private static readonly TimeSpan PremierPassage = TimeSpan.FromSeconds(25);

    /// <summary>Assez de factures récentes pour convaincre l'opératrice, sans transformer le panneau en journal.</summary>
    public const int ApercuMax = 6;

    /// <summary>
    /// The offered periods match the named cases in LibellePeriode.
    /// </summary>
    public static readonly int[] PeriodesProposees = [7, 30, 90, 365];

    private readonly FacturesNonImporteesRepository _repository;
    private readonly ISecurityService? _securite;
    /// <summary>
    /// Keyed by match key and kept for the life of the service, so an invoice is announced at most
    /// once per session.
    /// </summary>
    private readonly HashSet<string> _dejaSignalees = new();

    private DispatcherTimer? _minuteur;
    private bool _demarre;
    private Task? _lectureEnCours;
    private BilanNonImportees _bilan = BilanNonImportees.Vide;
    private bool _enCours;
    private int _periodeJours = 30;

    public FacturesNonImporteesService(FacturesNonImporteesRepository repository,
                                       ISecurityService? securite = null)
    {
        _repository = repository;
        _securite = securite;
    }

    /// <summary>
    /// Instance partagée de l'application. La pastille s'y accroche si le service a été
    /// démarré avant qu'elle ne soit dessinée.
    /// </summary>
    public static FacturesNonImporteesService? Courant { get; private set; }

    /// <summary>Factures non importées vues pour la première fois, à notifier dans l'interface.</summary>
    public event Action<IReadOnlyList<FactureNonImportee>>? NouvellesFactures;

    public BilanNonImportees Bilan
    {
        get => _bilan;
        private set
        {
            if (!SetProperty(ref _bilan, value))
                return;

            // Revision goes up only when the report really changes, because SetProperty returns
            // false for the same value.
            Revision++;
            // Toutes les propriétés dérivées du bilan changent avec lui.
            RaisePropertyChanged(string.Empty);
        }
    }

    /// <summary>Incrémenté à chaque bilan publié.</summary>
    public int Revision { get; private set; }

    public bool EnCours
    {
        get => _enCours;
        private set => SetProperty(ref _enCours, value);
    }

    /// <summary>Période consultée, en jours. Changer recharge aussitôt, sans attendre la cadence.</summary>
    public int PeriodeJours
    {
        get => _periodeJours;
        set
        {
            if (!SetProperty(ref _periodeJours, value))
                return;

            RaisePropertyChanged(nameof(PeriodeLibelle));
            // Reloads straight away. If a read is already running, that read is reused and will
            // still use the old period.
            _ = RafraichirAsync();
        }
    }

    public string PeriodeLibelle => LibellePeriode(PeriodeJours);

    public static string LibellePeriode(int jours) => jours switch
    {
        7 => "7 jours",
        30 => "30 jours",
        90 => "3 mois",
        365 => "12 mois",
        _ => $"{jours} jours"
    };

    // Raccourcis vers le bilan, pour un XAML parcimonieux.
    public int Nombre => Bilan.Nombre;
    public bool EnRetard => Bilan.NombreEnRetard > 0;
    public string Libelle => FacturesNonImportees.LibellePastille(Nombre);
    public string Resume => FacturesNonImportees.Resume(Bilan);
    public bool EstEtabli => Bilan.EstEtabli;
    /// <summary>Le bilan EST fait, et il n'y a rien à faire : état positif, distinct de l'état grisé.</summary>
    public bool ToutEstImporte => Bilan.EstEtabli && Bilan.Nombre == 0;
    /// <summary>
    /// Même sens que <see cref="Visible"/> mais sans tenir compte du droit d'importer.
    /// </summary>
    public bool AFactures => Bilan.EstEtabli && Bilan.Nombre > 0;
    /// <summary>
    /// True for both unreachable-database states and for the no-proof state, never while the first
    /// read is still pending.
    /// </summary>
    public bool EstIndetermine => Bilan.Etat is not (EtatBilanNonImportees.Inconnu or EtatBilanNonImportees.Etabli);
    /// <summary>Importer est une action, pas une consultation : réservée à qui en a le droit.</summary>
    public bool PeutImporter
    {
        get
        {
            // A failing permission check hides the import action rather than showing it.
            try
            {
                // With no security service, anyone may import.
                return _securite is null
                    || _securite.IsAdminSession
                    || _securite.CanExecute("FactureChifa", "Importer");
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>Visible seulement s'il y a du travail, ET que l'opératrice peut le faire.</summary>
    public bool Visible => AFactures && PeutImporter;

    /// <summary>
    /// Les factures à montrer en premier, les plus anciennes d'abord. Le reste de la période reste
    /// dans l'onglet CHIFA.
    /// </summary>
    public IReadOnlyList<FactureNonImportee> Apercu
        => Bilan.ANotifier.OrderBy(f => f.DateFact).Take(ApercuMax).ToList();

    /// <summary>Nombre de factures visibles hors de l'aperçu (onglet CHIFA).</summary>
    public int NombreHorsApercu => Math.Max(0, Bilan.Nombre - ApercuMax);

    public bool AHorsApercu => NombreHorsApercu > 0;

    public string HorsApercuLibelle
        => NombreHorsApercu == 1 ? $"et 1 autre facture…" : $"et {NombreHorsApercu} autres factures…";

    /// <summary>Phrase de synthèse sous le résumé : ce qui pèse, et ce qui demande plus d'attention.</summary>
    public string DetailLibelle
    {
        get
        {
            if (!AFactures)
                return string.Empty;

            // Called only when there are invoices, so the cash share is always the first part of
            // the text.
            var morceaux = new List<string> { "Part caisse " + FacturesNonImportees.Da(Bilan.TotalPartCaisse) };

            if (Bilan.NombreEnRetard > 0)
                morceaux.Add($"{Bilan.NombreEnRetard} de plus de {FacturesNonImportees.RetardJours} j");

            if (Bilan.NombreAvecInstance > 0)
                morceaux.Add($"{Bilan.NombreAvecInstance} avec instance en attente");

            return string.Join(" · ", morceaux);
        }
    }

    /// <summary>Fraîcheur du bilan affiché, et période consultée.</summary>
    public string LuLeLibelle => Bilan.LuLe == DateTime.MinValue ? string.Empty : $"Vérifié à {Bilan.LuLe:HH:mm} · {LibellePeriode(PeriodeJours)}";

    /// <summary>
    /// The call to click is added only when there is something to open.
    /// </summary>
    public string InfoBulle => AFactures ? Resume + "\nCliquer pour les voir et les importer." : Resume;

    /// <summary>
    /// Lance la surveillance, une seule fois pour toute la session.
    /// </summary>
    public void Demarrer()
    {
        // Repeated calls, from the tab or from the badge, must not add a second timer or a second
        // handler.
        if (_demarre)
            return;

        _demarre = true;
        // Published so a badge loaded later can attach to this instance instead of resolving a new
        // one.
        Courant = this;

        // Security events may be raised off the UI thread, so the change is passed back through
        // the dispatcher.
        if (_securite != null)
            _securite.SecurityChanged += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    RaisePropertyChanged(nameof(PeutImporter));
                    RaisePropertyChanged(nameof(Visible));
                }));

        _minuteur = new DispatcherTimer { Interval = Cadence };
        _minuteur.Tick += async (_, _) => await RafraichirAsync();
        _minuteur.Start();

        // The first pass is delayed by 25 s so startup is not slowed; after that the 5-minute
        // timer takes over.
        System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(PremierPassage);
            await RafraichirAsync();
        });
    }

    /// <summary>Calcule le bilan au plus une fois à la fois.</summary>
    public Task RafraichirAsync() => _lectureEnCours ??= LireAsync();

    /// <summary>
    /// Runs on the UI thread so that EnCours and Bilan are changed there. Only the database read
    /// goes to a worker thread.
    /// </summary>
    private async Task LireAsync()
    {
        try
        {
            EnCours = true;

            // The period and the time are captured once so the whole read stays consistent if they
            // change during it.
            var periode = PeriodeJours;
            var maintenant = DateTime.Now;
            var bilan = await Task.Run(() => _repository.LireAsync(periode, maintenant));

            // Une base momentanément injoignable n'efface pas un bilan établi de moins de trente
            // minutes ; un bilan sans preuve de rapprochement, lui, est toujours publié.
            if (!bilan.EstEtabli
                && Bilan.EstEtabli
                && bilan.Etat != EtatBilanNonImportees.AucunePreuveDeRapprochement
                && maintenant - Bilan.LuLe < TimeSpan.FromMinutes(30))
                return;

            // Publish before notifying, so the handlers see the badge already up to date.
            Bilan = bilan;
            Signaler(bilan);
        }
        catch (Exception)
        {
            // Un cycle en échec n'efface pas le bilan précédent.
        }
        finally
        {
            EnCours = false;
            // Cleared last, so a new refresh can only begin once this read has fully finished.
            _lectureEnCours = null;
        }
    }

    /// <summary>
    /// Notifie les factures vues pour la première fois UNIQUEMENT, jamais celles déjà signalées :
    /// sans quoi chaque cycle de cinq minutes répéterait le même message.
    ///
    /// Un bilan non établi ne notifie jamais rien.
    /// </summary>
    private void Signaler(BilanNonImportees bilan)
    {
        if (!bilan.EstEtabli)
            return;

        // Add returns false for keys already seen, so only new invoices pass, and they are
        // recorded in the same step.
        var nouvelles = bilan.ANotifier
            .Where(f => _dejaSignalees.Add(FacturesNonImportees.Cle(f.NumFact)))
            .ToList();

        // Keys are recorded even without the right to import, so those invoices are not announced
        // later when the right is granted.
        if (nouvelles.Count > 0 && PeutImporter)
            NouvellesFactures?.Invoke(nouvelles);
    }

    /// <summary>
    /// Publie un bilan calculé ailleurs, sans passer par les bases.
    /// </summary>
    internal void Publier(BilanNonImportees bilan)
    {
        Bilan = bilan;
        Signaler(bilan);
    }

    /// <summary>
    /// L'opératrice vient d'importer cette facture : relancer le rapprochement sans attendre le
    /// prochain cycle.
    /// </summary>
    public void NoterImportee(string? numFact)
    {
        // A blank number triggers nothing.
        if (string.IsNullOrWhiteSpace(numFact))
            return;

        _ = RafraichirAsync();
    }

    /// <summary>
    /// Navigue vers l'onglet CHIFA filtré sur les factures à importer, optionnellement sur une
    /// facture. Un échec de navigation est ignoré.
    /// </summary>
    public void Ouvrir(string? numFact = null)
    {
        try
        {
            // The filter is always sent, so the tab opens on the invoices still to import.
            var parametres = new NavigationParameters { { ParametreFiltre, true } };

            // The number is trimmed to match the form used in the tab.
            if (!string.IsNullOrWhiteSpace(numFact))
                parametres.Add(ParametreNumFact, numFact.Trim());

            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion",
                                                             "ChifaImportationView", parametres);
        }
        catch (Exception)
        {
        }
    }
}
