/*
 * Holds every regulatory deadline row, filters and groups the rows by category for display, and
 * keeps the counters and the summary line current. ChargerAsync is the hub: it reads the deadlines
 * and their recurring routines, lets each routine's active flag override the row's own flag, drops
 * rows tied to unknown employees, and wraps each remaining row in an ObligationLigne. Edits to
 * rows pile up until EnregistrerAsync saves every modified row and reloads. Marking done, removing
 * and adding all reload from storage, so they refuse to run while edits are pending. The Nv*
 * properties back the add form, whose defaults come from the chosen catalogue model.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Prism.Commands;
using Prism.Mvvm;
using DalvoNo.Models;
using DalvoNo.Modules.Taches.Poste;
using DalvoNo.Modules.Taches.Reglementation;
using DalvoNo.Modules.Taches.Reglementation.Documents;

namespace DalvoNo.Modules.Taches.Ecran;

/// <summary>L'échéancier réglementaire : les dates, leur rappel et l'ajout d'obligations.
/// On enregistre tout d'un coup — coches, dates, libellés.</summary>
public sealed class EcheancierViewModel : BindableBase
{
    /// <summary>
    /// Receives a message plus a flag; the code passes true for errors and false for confirmations.
    /// </summary>
    private readonly Action<string, bool> _signaler;
    private readonly Func<bool> _peutModifier;
    /// <summary>
    /// Awaited after a successful save, and only when at least one saved row was a routine.
    /// </summary>
    private readonly Func<Task> _apresRoutines;
    private readonly EcheancierReglementaire _echeancier = new();
    /// <summary>
    /// The full set of rows from the last load; Groupes is a filtered, sorted view rebuilt from it.
    /// </summary>
    private List<ObligationLigne> _toutes = new();
    /// <summary>Les destinataires disponibles, maintenus par <c>ChargerAsync</c>.</summary>
    private IReadOnlyList<OptionTache<string>> _destinataires = Array.Empty<OptionTache<string>>();

    /// <summary>Les périodicités proposées (valeur = nombre de mois).</summary>
    public static IReadOnlyList<OptionTache<int>> Periodicites { get; } =
        new[] { 0, 1, 3, 6, 12, 24, 36, 60 }.Select(m => new OptionTache<int> { Valeur = m, Libelle = EcheancesReglementaires.LibellePeriodicite(m) }).ToList();

    /// <summary>Ce que l'utilisateur courant a le droit d'en faire.</summary>
    public bool PeutModifier => _peutModifier();
    public bool LectureSeule => !PeutModifier;

    /// <summary>
    /// The Valeur strings of these options are the keys matched by the switch in Regrouper.
    /// </summary>
    public List<OptionTache<string>> Filtres { get; }
    private OptionTache<string> _filtre;
    public OptionTache<string> Filtre
    {
        get => _filtre;
        // The groups are rebuilt only when the value actually changes.
        set { if (SetProperty(ref _filtre, value)) Regrouper(); }
    }

    public ObservableCollection<GroupeObligations> Groupes { get; } = new();

    private string _resume = "";
    public string Resume
    {
        get => _resume;
        private set => SetProperty(ref _resume, value);
    }

    private int _nbDepassees;
    /// <summary>
    /// The label property is re-raised only on a real change, e.g. going from 1 to 2 switches
    /// "dépassée" to "dépassées".
    /// </summary>
    public int NbDepassees { get => _nbDepassees; private set { if (SetProperty(ref _nbDepassees, value)) RaisePropertyChanged(nameof(LibDepassees)); } }
    private int _nbRappels;
    public int NbRappels { get => _nbRappels; private set => SetProperty(ref _nbRappels, value); }
    private int _nbARenseigner;
    public int NbARenseigner { get => _nbARenseigner; private set { if (SetProperty(ref _nbARenseigner, value)) RaisePropertyChanged(nameof(LibARenseigner)); } }
    private int _nbSuivies;
    public int NbSuivies { get => _nbSuivies; private set { if (SetProperty(ref _nbSuivies, value)) RaisePropertyChanged(nameof(LibSuivies)); } }
    /// <summary>
    /// 0 and 1 both take the singular; 2 and above take the plural.
    /// </summary>
    public string LibDepassees => NbDepassees >= 2 ? "dépassées" : "dépassée";
    public string LibARenseigner => NbARenseigner >= 2 ? "dates à renseigner" : "date à renseigner";
    public string LibSuivies => NbSuivies >= 2 ? "obligations suivies" : "obligation suivie";

    private bool _ajoutOuvert;
    public bool AjoutOuvert { get => _ajoutOuvert; set => SetProperty(ref _ajoutOuvert, value); }

    public DelegateCommand ATraiterCommand { get; }
    private int _nbModifiees;
    /// <summary>
    /// Through ObservesProperty, a change here also re-evaluates whether EnregistrerCommand and
    /// AnnulerCommand can run.
    /// </summary>
    public int NbModifiees { get => _nbModifiees; private set { if (SetProperty(ref _nbModifiees, value)) RaisePropertyChanged(nameof(AModifications)); } }
    public bool AModifications => NbModifiees > 0;
    public DelegateCommand EnregistrerCommand { get; }
    public DelegateCommand AnnulerCommand { get; }
    public DelegateCommand<ObligationLigne> FaitCommand { get; }
    public DelegateCommand<ObligationLigne> SupprimerCommand { get; }
    public DelegateCommand AjouterCommand { get; }
    public DelegateCommand<ObligationLigne> FicheCommand { get; }

    private Dictionary<int, string> _employes = new();
    /// <summary>Les employés de l'officine — maintenus par <c>ChargerAsync</c>.</summary>
    public ObservableCollection<OptionTache<int>> Employes { get; } = new();

    /// <summary>Les modèles proposés à l'ajout : une obligation libre, puis ceux du catalogue. Le modèle choisi
    /// définit la périodicité et le délai de rappel proposés.</summary>
    public List<OptionTache<string>> Modeles { get; }

    private OptionTache<string> _nvModele;
    public OptionTache<string> NvModele
    {
        get => _nvModele;
        set
        {
            // Selecting the same model again returns here, so periodicity and notice days the user
            // has edited are not reset.
            if (!SetProperty(ref _nvModele, value)) return;
            var modele = CatalogueReglementaire.Trouver(value?.Valeur);
            // A free obligation has no model and gets 12 months; a model period missing from the
            // list also falls back to index 4, which is 12 months.
            NvPeriodicite = Periodicites.FirstOrDefault(p => p.Valeur == (modele?.PeriodiciteMois ?? 12)) ?? Periodicites[4];
            NvPreavis = modele?.PreavisJours ?? 30;
            // Both properties are computed from NvModele, so the view must be told they changed.
            RaisePropertyChanged(nameof(NvLibre));
            RaisePropertyChanged(nameof(NvPourEmploye));
            NvErreur = null;
        }
    }

    /// <summary>
    /// The empty Valeur identifies the free-obligation entry that heads Modeles.
    /// </summary>
    public bool NvLibre => string.IsNullOrEmpty(NvModele?.Valeur);
    public bool NvPourEmploye => CatalogueReglementaire.Trouver(NvModele?.Valeur)?.ParEmploye ?? false;

    private OptionTache<int>? _nvEmploye;
    public OptionTache<int>? NvEmploye { get => _nvEmploye; set => SetProperty(ref _nvEmploye, value); }
    private string _nvLibelle;
    public string NvLibelle { get => _nvLibelle; set { if (SetProperty(ref _nvLibelle, value)) NvErreur = null; } }
    public IReadOnlyList<string> Categories => CatalogueReglementaire.Categories;
    private string _nvCategorie = "Autre";
    public string NvCategorie { get => _nvCategorie; set => SetProperty(ref _nvCategorie, value); }
    private DateTime? _nvEcheance;
    public DateTime? NvEcheance { get => _nvEcheance; set => SetProperty(ref _nvEcheance, value); }
    private OptionTache<int> _nvPeriodicite;
    public OptionTache<int> NvPeriodicite { get => _nvPeriodicite; set => SetProperty(ref _nvPeriodicite, value); }
    private int _nvPreavis = 30;
    public int NvPreavis { get => _nvPreavis; set => SetProperty(ref _nvPreavis, value); }
    private string? _nvErreur;
    public string? NvErreur { get => _nvErreur; private set { if (SetProperty(ref _nvErreur, value)) RaisePropertyChanged(nameof(ANvErreur)); } }
    public bool ANvErreur => NvErreur != null;

    public EcheancierViewModel(Action<string, bool> signaler, Func<bool> peutModifier, Func<Task> apresRoutines)
    {
        _signaler = signaler;
        _peutModifier = peutModifier;
        _apresRoutines = apresRoutines;
        Filtres = new List<OptionTache<string>>
        {
            new() { Valeur = "atraiter", Libelle = "À traiter (dépassées, à rappeler, sans date)" },
            new() { Valeur = "actives", Libelle = "Actives" },
            new() { Valeur = "toutes", Libelle = "Toutes" },
            new() { Valeur = "inactives", Libelle = "Désactivées" },
        };
        // Assigned to the field so that Regrouper does not run before anything is loaded; rows
        // start filtered on "actives".
        _filtre = Filtres[1];
        // PeutModifier is part of the condition, but re-evaluation is triggered only by changes to
        // NbModifiees.
        EnregistrerCommand = new DelegateCommand(async () => await EnregistrerAsync(), () => NbModifiees > 0 && PeutModifier).ObservesProperty(() => NbModifiees);
        AnnulerCommand = new DelegateCommand(async () =>
        {
            // Reloading from storage discards the pending edits; errors are reported here because
            // nothing awaits the command's delegate.
            try { await ChargerAsync(); }
            catch (Exception ex) { _signaler(MesTachesViewModel.MessageErreur(ex, "Chargement impossible"), true); }
        }, () => NbModifiees > 0).ObservesProperty(() => NbModifiees);
        // Only rows that are deadlines (EstEcheance) can be marked done.
        FaitCommand = new DelegateCommand<ObligationLigne>(async l => await MarquerFaitAsync(l), l => l != null && l.EstEcheance && PeutModifier);
        SupprimerCommand = new DelegateCommand<ObligationLigne>(async l => await SupprimerAsync(l), l => l != null && l.PeutSupprimer && PeutModifier);
        AjouterCommand = new DelegateCommand(async () => await AjouterAsync(), () => PeutModifier);
        FicheCommand = new DelegateCommand<ObligationLigne>(l => ApercuFicheWindow.Ouvrir(l?.Source.Code), l => l?.ADocument ?? false);
        // Filtres[0] is the "atraiter" option.
        ATraiterCommand = new DelegateCommand(() => Filtre = Filtres[0]);
        // The free entry comes first with an empty Valeur, then the catalogue models, each tagged
        // when it applies per employee.
        Modeles = new[] { new OptionTache<string> { Valeur = "", Libelle = "✍ Obligation libre (intitulé à saisir)" } }
            .Concat(CatalogueReglementaire.AAjouter.Select(m => new OptionTache<string>
            { Valeur = m.Code, Libelle = m.Libelle + (m.ParEmploye ? " (pour un employé)" : "") })).ToList();
        // Assigned to the field so the setter's resets do not run; the periodicity is set to 12
        // just below, and the notice period already starts at 30.
        _nvModele = Modeles[0];
        _nvPeriodicite = Periodicites.First(p => p.Valeur == 12);
    }

    public async Task ChargerAsync(IReadOnlyList<OptionTache<string>>? destinataires = null,
        IReadOnlyDictionary<int, string>? employes = null)
    {
        // Null arguments keep the previous lists, so the reloads after save, add or delete reuse
        // them.
        if (destinataires != null) _destinataires = destinataires;
        if (employes != null)
        {
            _employes = employes.ToDictionary(e => e.Key, e => e.Value);
            // The previously chosen employee is kept by key across the refresh; otherwise the
            // first entry is chosen, or null when the list is empty.
            var choix = NvEmploye?.Valeur;
            Employes.Clear();
            foreach (var e in _employes.OrderBy(e => e.Value, StringComparer.CurrentCulture)) Employes.Add(new OptionTache<int> { Valeur = e.Key, Libelle = e.Value });
            NvEmploye = Employes.FirstOrDefault(e => e.Valeur == choix) ?? Employes.FirstOrDefault();
        }
        var echeances = await _echeancier.ListerAsync();
        // La routine de rappel fait foi pour l'activation.
        var cadences = await _echeancier.RoutinesAsync(echeances.Where(l => l.RecurrenteId != null).Select(l => l.RecurrenteId!.Value));
        foreach (var e in echeances)
            if (e.RecurrenteId is int rid && cadences.TryGetValue(rid, out var r)) e.Actif = r.Actif;
        // Rows tied to an employee missing from _employes are dropped, which also guarantees the
        // _employes[eid] lookup below finds its key.
        _toutes = echeances.Where(l => l.EmployeSetId == null || _employes.ContainsKey(l.EmployeSetId.Value)).Select(l =>
        {
            var r = l.RecurrenteId is int id && cadences.TryGetValue(id, out var cad) ? cad : null;
            return new ObligationLigne(l, l.EmployeSetId is int eid ? _employes[eid] : null,
                r == null ? null : RecurrencesTaches.Decrire(r), Periodicites, _destinataires, CompterModifiees);
        }).ToList();
        // The rows are fresh from storage, so nothing is modified yet; Regrouper also recomputes
        // the summary.
        NbModifiees = 0;
        Regrouper();
    }

    private void CompterModifiees()
    {
        // The summary is recomputed as well, since an edit can change a row's level or active
        // flag.
        NbModifiees = _toutes.Count(l => l.Modifiee);
        CalculerResume();
    }

    private void Regrouper()
    {
        // A null filter counts as "actives"; any unrecognised value also reaches the default
        // branch, which shows active rows.
        var filtre = Filtre?.Valeur ?? "actives";
        var lignes = _toutes.Where(l => filtre switch
        {
            "atraiter" => l.Actif && l.Niveau is "depassee" or "bientot" or "vide",
            "inactives" => !l.Actif,
            "toutes" => true,
            _ => l.Actif,
        });
        // Maps each catalogue category to its position, ignoring case, so groups follow catalogue
        // order.
        var ordre = CatalogueReglementaire.Categories.Select((c, i) => (c, i)).ToDictionary(x => x.c, x => x.i, StringComparer.OrdinalIgnoreCase);
        Groupes.Clear();
        // Categories absent from the catalogue get 99, which places them after the known ones, in
        // alphabetical order.
        foreach (var g in lignes.GroupBy(l => l.Categorie).OrderBy(g => ordre.TryGetValue(g.Key, out var i) ? i : 99).ThenBy(g => g.Key, StringComparer.CurrentCulture))
            Groupes.Add(new GroupeObligations
            {
                Nom = g.Key,
                Lignes = g.OrderBy(l => l.EstRoutine).ThenBy(l => l.Echeance is null ? 1 : 0).ThenBy(l => l.Echeance).ThenBy(l => l.Libelle, StringComparer.CurrentCulture).ToList(),
            });
        // The summary is computed from _toutes, so it ignores the current filter.
        CalculerResume();
    }

    private void CalculerResume()
    {
        // Only active rows that are deadlines are counted here, whereas NbSuivies counts every
        // active row, routines included.
        var echeancesActives = _toutes.Where(l => l.Actif && l.EstEcheance).ToList();
        var dep = echeancesActives.Where(l => l.Niveau == "depassee").ToList();
        var bientot = echeancesActives.Where(l => l.Niveau == "bientot").ToList();
        var vides = echeancesActives.Where(l => l.Niveau == "vide").ToList();
        NbDepassees = dep.Count; NbRappels = bientot.Count; NbARenseigner = vides.Count; NbSuivies = _toutes.Count(l => l.Actif);
        var morceaux = new List<string>();
        if (dep.Count > 0) morceaux.Add(CompteRenduTaches.Pluriel(dep.Count, "échéance dépassée", "échéances dépassées"));
        if (bientot.Count > 0) morceaux.Add(CompteRenduTaches.Pluriel(bientot.Count, "rappel en cours", "rappels en cours"));
        if (vides.Count > 0) morceaux.Add(CompteRenduTaches.Pluriel(vides.Count, "date à renseigner", "dates à renseigner"));
        // For example, 2 overdue rows and 1 without a date give two pieces joined by " · "; with
        // no pieces, the count of active deadlines is shown followed by "rien en attente".
        Resume = morceaux.Count == 0
            ? CompteRenduTaches.Pluriel(echeancesActives.Count, "obligation suivie", "obligations suivies") + " — rien en attente."
            : string.Join(" · ", morceaux);
    }

    /// <summary>Enregistre en un coup toutes les lignes modifiées.</summary>
    public async Task<bool> EnregistrerAsync()
    {
        // Without rights, the method returns false and nothing is saved.
        if (!PeutModifier) return false;
        // The list is taken first because ChargerAsync replaces _toutes.
        var modifiees = _toutes.Where(l => l.Modifiee).ToList();
        var routines = false;
        try
        {
            foreach (var l in modifiees)
            {
                // Rows are saved one at a time; if one fails, those before it stay saved, and
                // without a reload the remaining rows still count as modified.
                await _echeancier.SauverAsync(l.Courante());
                routines |= l.EstRoutine;
            }
            // The singular message is used only when exactly one row was saved.
            _signaler(modifiees.Count == 1 ? "Obligation enregistrée." : $"{modifiees.Count} obligations enregistrées.", false);
            await ChargerAsync();
            // This runs after the reload; if it throws, the catch reports an error and returns
            // false even though the saves succeeded.
            if (routines) await _apresRoutines();
            return true;
        }
        catch (Exception ex)
        {
            _signaler(MesTachesViewModel.MessageErreur(ex, "Enregistrement impossible"), true);
            return false;
        }
    }

    /// <summary>Quitter sans rien jeter : s'il y a des modifications, on demande — Oui / Non.</summary>
    public async Task QuitterAsync()
    {
        if (NbModifiees == 0) return;
        // Yes is the default button; the result of EnregistrerAsync is ignored, so leaving goes
        // ahead even after a failed save.
        if (MessageBox.Show("Enregistrer les modifications de l'échéancier réglementaire ?\n\nOui : elles sont enregistrées.\nNon : elles sont abandonnées.", "Tâches de l'officine",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes) await EnregistrerAsync();
        else try { await ChargerAsync(); } catch { /* on quitte quoi qu'il arrive */ }
    }

    private async Task MarquerFaitAsync(ObligationLigne? l)
    {
        if (l == null) return;
        // Marking done works on the stored state, so unsaved edits on any row must be saved first,
        // otherwise those edits would be lost by the reload.
        if (NbModifiees > 0) { _signaler("Enregistrez d'abord les modifications en cours.", true); return; }
        // Computed from the row's current state so the confirmation names the cadence.
        var cadence = EcheancesReglementaires.LibellePeriodicite(l.Courante().PeriodiciteMois).ToLowerInvariant();
        if (MessageBox.Show($"« {l.Libelle} » : marquer FAIT aujourd'hui ?\n\n{(l.Courante().PeriodiciteMois > 0 ? $"La prochaine échéance sera calculée ({cadence})." : "Obligation ponctuelle : elle repassera « date à renseigner ».")}",
            "Tâches de l'officine", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // A null result means no next date was computed, and the message asks the user to
            // enter one.
            var prochaine = await _echeancier.MarquerFaitAsync(l.Id, DateTime.Now);
            _signaler(prochaine is DateTime d ? $"Fait — prochaine échéance le {d:dd/MM/yyyy}. La tâche en cours se fermera d'elle-même." : "Fait — saisissez la prochaine date s'il y en a une.", false);
            await ChargerAsync();
        }
        catch (Exception ex) { _signaler(MesTachesViewModel.MessageErreur(ex, "Impossible de marquer fait"), true); }
    }

    private async Task SupprimerAsync(ObligationLigne? l)
    {
        if (l == null) return;
        // This reload would discard pending edits too, hence the same guard as for marking done.
        if (NbModifiees > 0) { _signaler("Enregistrez d'abord les modifications en cours.", true); return; }
        // No is the default button, so removal needs an explicit Yes.
        if (MessageBox.Show($"Retirer « {l.Libelle} » de l'échéancier ?", "Tâches de l'officine", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try { await _echeancier.SupprimerAsync(l.Id); _signaler("Obligation retirée.", false); await ChargerAsync(); }
        catch (Exception ex) { _signaler(MesTachesViewModel.MessageErreur(ex, "Suppression impossible"), true); }
    }

    private async Task AjouterAsync()
    {
        var modele = CatalogueReglementaire.Trouver(NvModele?.Valeur);
        // Checks run in order: a title for a free obligation, then an employee for a per-employee
        // model, then pending edits; each failure is shown in the form rather than through
        // _signaler.
        if (modele == null && string.IsNullOrWhiteSpace(NvLibelle)) { NvErreur = "Donnez un intitulé à l'obligation."; return; }
        if (modele?.ParEmploye == true && NvEmploye == null) { NvErreur = "Choisissez l'employé concerné."; return; }
        if (NbModifiees > 0) { NvErreur = "Enregistrez d'abord les modifications en cours."; return; }
        try
        {
            // A free obligation goes to the Titulaire with ValidationAdmin set; a model builds
            // itself from now, passing the employee only when it is per employee.
            var e = modele == null
                ? new EcheanceReglementaireSet { Libelle = NvLibelle.Trim(), Categorie = NvCategorie, Destinataire = DestinataireTache.Titulaire.ToString(), ValidationAdmin = true, Actif = true }
                : modele.Construire(DateTime.Now, modele.ParEmploye ? NvEmploye!.Valeur : null);
            // The form overrides the built values: the row is forced active, and a date or period
            // entered in the form replaces the model's.
            e.Actif = true; e.ProchaineEcheance = NvEcheance ?? e.ProchaineEcheance; e.PeriodiciteMois = NvPeriodicite?.Valeur ?? e.PeriodiciteMois;
            // The notice period always comes from the form.
            e.PreavisJours = NvPreavis;
            await _echeancier.AjouterAsync(e);
            _signaler(e.ProchaineEcheance is null ? "Obligation ajoutée — saisissez sa date pour qu'elle soit rappelée." : "Obligation ajoutée.", false);
            // Title, date and error are cleared and the panel closes; the chosen model, period and
            // notice carry over to the next addition.
            NvLibelle = null; NvEcheance = null; NvErreur = null; AjoutOuvert = false;
            await ChargerAsync();
        }
        catch (TacheRefuseeException ex) { NvErreur = ex.Message; }
        catch (Exception ex) { _signaler(MesTachesViewModel.MessageErreur(ex, "Ajout impossible"), true); }
    }

}
