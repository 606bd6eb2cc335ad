/*
 * Backs a tab listing long-term-treatment patients whose renewal is overdue, read through
 * ChroniquesNonRevenusRepository. LoadAsync fetches the full list off the UI thread into _tous,
 * either on first navigation or on RefreshCommand. Each filter setter then calls AppliquerFiltres,
 * which rebuilds Patients from _tous through Garde, keeps or moves the selection and re-raises
 * every derived counter and label. NoterCommand saves a call outcome through the repository, then
 * updates that patient in memory and refilters. Filter defaults live in three places that must
 * agree: the constructor, ReinitialiserFiltres and FiltresModifies.
 */
using System;
using System.Globalization;
using System.Windows;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Security.Services;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using DalvoNo.Modules.Configurations.Postes;

// CHIFA — projection « Chroniques non revenus ».
// Patients sous traitement long dont le renouvellement est en retard :
// téléphone, dernier passage, et un suivi des appels.
namespace DalvoNo.Modules.CHIFA.Projections.NonRevenus;

// Option d'une liste de filtre : la valeur filtrée et son libellé affiché
public sealed record OptionChronique<T>(T? Valeur, string Libelle)
{
    /// <summary>
    /// Records generate a ToString listing every member, so this override makes anything that
    /// displays an option through ToString show only its label. As a record, two options with the
    /// same Valeur and Libelle compare equal, which FiltresModifies relies on.
    /// </summary>
    public override string ToString() => Libelle;
}

/// <summary>
/// Same resource name as the Ressource constant that PeutNoter checks.
/// </summary>
[SecureResource("ChroniquesNonRevenus")]
public class ChroniquesNonRevenusViewModel : BindableBase, INavigationAware
{
    private const string Ressource = "ChroniquesNonRevenus";

    /// <summary>
    /// fr-FR formatting for counts, amounts and percentages; GetCultureInfo returns a cached
    /// read-only instance, so repeated reads do not build new cultures.
    /// </summary>
    private static CultureInfo Culture => CultureInfo.GetCultureInfo("fr-FR");

    private readonly ChroniquesNonRevenusRepository _repo;
    private readonly ISecurityService _securite;

    /// <summary>
    /// Set only after a successful load; OnNavigatedTo skips loading once it is true.
    /// </summary>
    private bool _charge = false;
    /// <summary>
    /// Unfiltered result of the last load; Patients is only ever assigned a filtered copy of it.
    /// LectureLibelle and TexteVide count this list, not the visible one.
    /// </summary>
    private List<PatientNonRevenu> _tous = new();

    /// <summary>
    /// Age filter in days of delay: Garde keeps a patient whose JoursRetard is at most the chosen
    /// value, and the null option disables the check.
    /// </summary>
    public IReadOnlyList<OptionChronique<int?>> Anciennetes { get; } = [
        new(30, "Moins d'un mois"),
        new(90, "Moins de 3 mois"),
        new(180, "Moins de 6 mois"),
        new(365, "Moins d'un an"),
        new(null, "Tous")];

    /// <summary>
    /// The null option shows every follow-up state; the others keep only patients whose EtatSuivi
    /// equals the value.
    /// </summary>
    public IReadOnlyList<OptionChronique<EtatSuiviChronique?>> Suivis { get; } = [
        new(EtatSuiviChronique.AContacter, "À contacter"),
        new(EtatSuiviChronique.Contacte, "Déjà contactés"),
        new(EtatSuiviChronique.Classe, "Classés"),
        new(null, "Tous")];

    /// <summary>
    /// Built from SuiviChronique.Issues; the constructor and NoterAsync both select entry 0, so
    /// that list needs at least one item or indexing throws.
    /// </summary>
    public IReadOnlyList<OptionChronique<string>> Issues { get; } =
        SuiviChronique.Issues.Select(i => new OptionChronique<string>(i.Code, i.Libelle)).ToList();

    public ChroniquesNonRevenusViewModel(
        ChroniquesNonRevenusRepository repository,
        ISecurityService securite)
    {
        _repo = repository;
        _securite = securite;
        // Backing fields are set directly so no AppliquerFiltres runs before any data exists.
        // These defaults (180 days, AContacter) must match ReinitialiserFiltres and the comparison
        // in FiltresModifies, or FiltresModifies would report a change right after a reset.
        _anciennete = Anciennetes[2];     // moins de 6 mois
        _suivi = Suivis[0];              // à contacter
        // Outcome preselected for the next call; NoterAsync resets it to this same first entry
        // after each save.
        _issue = Issues[0];

        // Disabled while a load runs, because ObservesProperty re-evaluates CanExecute when
        // IsLoading changes. LoadAsync also guards itself for calls that do not go through the
        // command.
        RefreshCommand = new DelegateCommand(
            async () => await LoadAsync(),
            () => !IsLoading)
            .ObservesProperty(() => IsLoading);

        // Needs a selected patient and is disabled while a save is in progress, so a second click
        // during AjouterContactAsync cannot start another write.
        NoterCommand = new DelegateCommand(
            async () => await NoterAsync(),
            () => PatientSelectionne != null && !Enregistrement)
            .ObservesProperty(() => PatientSelectionne)
            .ObservesProperty(() => Enregistrement);

        // Goes through the Recherche setter, so the tokens, HasRecherche and the filtered list
        // update too.
        EffacerRechercheCommand = new DelegateCommand(() => Recherche = string.Empty);
        ReinitialiserFiltresCommand = new DelegateCommand(ReinitialiserFiltres);
    }

    // Seuil de retard, en jours, passé lequel un traitement est à relancer.
    public int SeuilJours => 60;

    // Marge au-delà du seuil en dessous de laquelle un traitement est « à surveiller ».
    public int ToleranceJours => 7;

    /// <summary>
    /// Admins and sessions with no current user id are allowed outright; only an identified
    /// non-admin user is checked against the Create permission on Ressource.
    /// </summary>
    public bool PeutNoter
    {
        get
        {
            if (_securite.IsAdminSession)
            {
                return true;
            }

            if (_securite.CurrentUserId == null)
            {
                return true;
            }

            return _securite.CanExecute(Ressource, "Create");
        }
    }

    #region Filtres

    private OptionChronique<int?> _anciennete = null!;
    public OptionChronique<int?> Anciennete
    {
        get => _anciennete;
        // AppliquerFiltres runs only when SetProperty reports a real change, so reselecting the
        // same option does not rebuild the list; the other filter setters follow the same rule.
        set { if (SetProperty(ref _anciennete, value)) AppliquerFiltres(); }
    }

    private OptionChronique<EtatSuiviChronique?> _suivi = null!;
    public OptionChronique<EtatSuiviChronique?> Suivi
    {
        get => _suivi;
        set { if (SetProperty(ref _suivi, value)) AppliquerFiltres(); }
    }

    private bool _confirmesSeulement;
    public bool ConfirmesSeulement
    {
        get => _confirmesSeulement;
        set { if (SetProperty(ref _confirmesSeulement, value)) AppliquerFiltres(); }
    }

    private bool _telephoneSeulement;
    public bool TelephoneSeulement
    {
        get => _telephoneSeulement;
        set { if (SetProperty(ref _telephoneSeulement, value)) AppliquerFiltres(); }
    }

    private string _recherche = string.Empty;
    public string Recherche
    {
        get => _recherche;
        set
        {
            // Null is stored as an empty string, and an unchanged value returns before
            // re-tokenising or refiltering.
            if (!SetProperty(ref _recherche, value ?? string.Empty))
            {
                return;
            }
            // Tokens are computed once per change and reused by Garde for every patient instead of
            // splitting the text for each row.
            _jetons = RechercheChroniques.Jetons(_recherche);
            // HasRecherche reads _jetons, not the raw text, so it is raised only after they are
            // updated; whether blank input yields tokens is decided by RechercheChroniques.Jetons.
            RaisePropertyChanged(nameof(HasRecherche));
            AppliquerFiltres();
        }
    }

    private string[] _jetons = [];
    public bool HasRecherche => _jetons.Length > 0;

    public DelegateCommand EffacerRechercheCommand { get; }
    public DelegateCommand ReinitialiserFiltresCommand { get; }

    // Un filtre vaut « changé » dès qu'il ne montre plus la même chose qu'à
    // l'ouverture
    public bool FiltresModifies =>
        Anciennete != Anciennetes[2] || Suivi != Suivis[0]
        || ConfirmesSeulement || TelephoneSeulement || HasRecherche;

    /// <summary>
    /// Writes every backing field directly and raises the notifications by hand, so
    /// AppliquerFiltres runs once instead of once per changed filter. _jetons is cleared explicitly
    /// because the Recherche setter, which normally rebuilds it, is bypassed.
    /// </summary>
    private void ReinitialiserFiltres()
    {
        _anciennete = Anciennetes[2];
        _suivi = Suivis[0];
        _confirmesSeulement = false;
        _telephoneSeulement = false;
        _recherche = string.Empty;
        _jetons = [];
        RaisePropertyChanged(nameof(Anciennete));
        RaisePropertyChanged(nameof(Suivi));
        RaisePropertyChanged(nameof(ConfirmesSeulement));
        RaisePropertyChanged(nameof(TelephoneSeulement));
        RaisePropertyChanged(nameof(Recherche));
        RaisePropertyChanged(nameof(HasRecherche));
        AppliquerFiltres();
    }

    // Heure de la dernière lecture de CHIFA, pour signaler qu'une liste
    // affichée peut déjà avoir vieilli
    public string LectureLibelle => _derniereLecture is { } t
        ? $"{_tous.Count.ToString("N0", Culture)} patients en retard · lu à {t:HH:mm}"
        : string.Empty;

    #endregion

    #region Données

    /// <summary>
    /// Each filter pass assigns a new list instead of editing this one; a plain List gives no
    /// change notification, so only a new reference makes SetProperty notify bindings.
    /// </summary>
    private List<PatientNonRevenu> _patients = new();
    public List<PatientNonRevenu> Patients
    {
        get => _patients;
        private set => SetProperty(ref _patients, value);
    }

    private PatientNonRevenu? _patientSelectionne;
    public PatientNonRevenu? PatientSelectionne
    {
        get => _patientSelectionne;
        set
        {
            // HasPatient is raised only when the selection actually changes.
            if (SetProperty(ref _patientSelectionne, value))
            {
                RaisePropertyChanged(nameof(HasPatient));
            }
            // Assigned even when the selection is unchanged; PatientAffiche's SetProperty then
            // ignores the same reference, which is why NoterAsync clears it first.
            PatientAffiche = value;
        }
    }

    // Copie de la sélection affichée dans le volet ; réaffectée après une prise
    // de contact pour que le volet se redessine
    private PatientNonRevenu? _patientAffiche;
    public PatientNonRevenu? PatientAffiche
    {
        get => _patientAffiche;
        private set => SetProperty(ref _patientAffiche, value);
    }

    public bool HasPatient => PatientSelectionne != null;

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    private string? _erreur;
    public string? Erreur
    {
        get => _erreur;
        private set
        {
            if (SetProperty(ref _erreur, value))
            {
                RaisePropertyChanged(nameof(HasErreur));
            }
        }
    }

    public bool HasErreur => !string.IsNullOrEmpty(Erreur);

    // Compteurs du bandeau — calculés sur la liste filtrée affichée
    public int NbSansRetour => Patients.Count(p => p.Situation == SituationChronique.PasRevenu);
    /// <summary>
    /// These counters and the sums and shares below are recomputed on each read from the filtered
    /// Patients; AppliquerFiltres raises their names so the banner refreshes.
    /// </summary>
    public int NbAvecTelephone => Patients.Count(p => p.HasTelephone);
    public int NbConfirmes => Patients.Count(p => p.EstConfirme);

    /// <summary>
    /// Sums MontantPanier over the visible patients, formatted in fr-FR style with two decimals and
    /// followed by DA.
    /// </summary>
    public string MontantPaniers =>
        Patients.Sum(p => p.MontantPanier).ToString("N2", Culture) + " DA";

    public string PartSansRetour => Part(NbSansRetour);
    public string PartAvecTelephone => Part(NbAvecTelephone);
    public string PartConfirmes => Part(NbConfirmes);

    /// <summary>
    /// An empty list shows a dash instead of computing 0/0, which would give NaN. Otherwise the
    /// share is rounded to a whole percent: 1 of 3 patients gives 33.33 and shows as 33 % de la
    /// liste.
    /// </summary>
    private string Part(int n) => Patients.Count == 0
        ? "—"
        : (100.0 * n / Patients.Count).ToString("N0", Culture) + " % de la liste";

    // Vide de liste : un filtre qui ne montre rien n'est pas la même chose qu'une
    // base saine — le message dit ce qui se passe et comment en sortir
    public string TexteVide => _tous.Count > 0
        ? HasRecherche
            ? $"Aucun patient ne correspond à « {Recherche.Trim()} » avec ces filtres."
            : "Aucun patient avec ces filtres : élargissez l'ancienneté ou le suivi."
        : "Aucun patient chronique en retard.";

    #endregion

    public DelegateCommand RefreshCommand { get; }

    /// <summary>
    /// Guards against overlapping loads, such as OnNavigatedTo and RefreshCommand firing together;
    /// the second call returns without touching the list.
    /// </summary>
    private async Task LoadAsync()
    {
        if (IsLoading)
        {
            return;
        }
        IsLoading = true;

        try
        {
            // Clears an earlier error first, so a successful retry removes the failure message.
            Erreur = null;
            // The day is read once here and passed with SeuilJours (60) to the repository.
            var jour = DateTime.Today;
            // CHIFA peut être joint en réseau : lecture hors du fil d'interface
            _tous = await Task.Run(() => _repo.GetAsync(jour, SeuilJours));
            _charge = true;
            // Recorded only on success; LectureLibelle stays empty until this is set.
            _derniereLecture = DateTime.Now;
        }
        catch
        {
            // Any failure empties the full list, so the filters and counters show nothing rather
            // than the previous data; _charge is left as it was.
            _tous = new();
            Erreur = "Base CHIFA injoignable : la liste ne peut pas être établie.";
        }
        finally
        {
            // Cleared in finally, so RefreshCommand is enabled again after a failure too.
            IsLoading = false;
        }

        // Runs after both success and failure, so Patients, the counters and TexteVide follow the
        // new _tous.
        AppliquerFiltres();
    }

    private DateTime? _derniereLecture;

    private void AppliquerFiltres()
    {
        var selection = PatientSelectionne;
        // The position is taken before Patients is replaced, so a neighbour can be chosen if the
        // selected patient leaves the list. If the patient at index 4 is filtered out, the one now
        // at index 4 is selected; if only 3 remain, Math.Min picks index 2. With no earlier
        // selection, IndexOf returns -1 and nothing is selected.
        var index = Patients.IndexOf(selection!);

        Patients = _tous.Where(Garde).ToList();

        // Le patient travaillé reste sélectionné tant qu'il figure encore dans la
        // liste filtrée ; sinon, on reprend à la même position pour que la prise
        // de contact enchaîne d'elle-même sur le suivant
        PatientSelectionne = Patients.Contains(selection!)
            ? selection
            : index >= 0 && Patients.Count > 0
                ? Patients[Math.Min(index, Patients.Count - 1)]
                : null;

        // These properties are computed from Patients or _tous on read and have no setters, so
        // each must be raised here by name; a new derived property has to be added to this list.
        RaisePropertyChanged(nameof(NbSansRetour));
        RaisePropertyChanged(nameof(NbAvecTelephone));
        RaisePropertyChanged(nameof(NbConfirmes));
        RaisePropertyChanged(nameof(MontantPaniers));
        RaisePropertyChanged(nameof(PartSansRetour));
        RaisePropertyChanged(nameof(PartAvecTelephone));
        RaisePropertyChanged(nameof(PartConfirmes));
        RaisePropertyChanged(nameof(TexteVide));
        RaisePropertyChanged(nameof(FiltresModifies));
        RaisePropertyChanged(nameof(LectureLibelle));
    }

    private bool Garde(PatientNonRevenu p)
    {
        // A null Valeur (Tous) skips the age check; with 180 selected, a patient 180 days late is
        // kept and one 181 days late is excluded.
        if (Anciennete.Valeur is { } jours
            && p.JoursRetard > jours)
        {
            return false;
        }

        // A null state keeps every EtatSuivi.
        if (Suivi.Valeur is { } etat
            && p.EtatSuivi != etat)
        {
            return false;
        }

        if (ConfirmesSeulement && !p.EstConfirme)
        {
            return false;
        }

        if (TelephoneSeulement && !p.HasTelephone)
        {
            return false;
        }

        // The text search is applied last, using the tokens prepared by the Recherche setter.
        return RechercheChroniques.Correspond(p, _jetons);
    }

    #region Prise de contact

    public OptionChronique<string> Issue
    {
        get => _issue;
        set => SetProperty(ref _issue, value);
    }
    /// <summary>
    /// Set in the constructor to the first outcome.
    /// </summary>
    private OptionChronique<string> _issue;

    public string Note
    {
        get => _note;
        set => SetProperty(ref _note, value);
    }
    private string _note = string.Empty;

    public bool Enregistrement
    {
        get => _enregistrement;
        private set => SetProperty(ref _enregistrement, value);
    }
    private bool _enregistrement;

    public DelegateCommand NoterCommand { get; }

    private async Task NoterAsync()
    {
        var p = PatientSelectionne;
        // Nothing is saved without a selected patient and an outcome.
        if (p == null || Issue == null)
        {
            return;
        }

        // Disables NoterCommand for the whole save.
        Enregistrement = true;
        try
        {
            Erreur = null;
            // The author is this workstation's configured name, or the machine name when none is
            // set.
            var auteur = PosteContext.Poste?.NomPC;
            if (string.IsNullOrWhiteSpace(auteur))
            {
                auteur = Environment.MachineName;
            }

            // The database write comes first, and the in-memory patient changes only once it
            // succeeds. After a failure the list, the note and the chosen outcome stay as they
            // were, ready for a retry.
            await _repo.AjouterContactAsync(
                p.NumAssure, p.Rang, p.FinCouverture, Issue.Valeur, Note, auteur);

            // Le changement d'état est immédiat à l'écran : la liste déjà chargée
            // est mise à jour sans relire CHIFA
            var contact = new ContactChronique(
                Issue.Valeur, string.IsNullOrWhiteSpace(Note) ? null : Note.Trim(),
                DateTime.Now, p.FinCouverture.Date, auteur);

            // The new contact goes in front of the existing ones in a new list assigned to
            // p.Contacts, rather than being inserted into the old one.
            p.Contacts = new[] { contact }.Concat(p.Contacts).ToList();
            // EtatSuivi is recomputed from the updated contacts, the end of coverage and today. If
            // it no longer matches the Suivi filter, the AppliquerFiltres below drops the patient
            // and selects the next row.
            p.EtatSuivi = SuiviChronique.Etat(p.Contacts, p.FinCouverture, DateTime.Today);

            // Clears the form for the next call.
            Note = string.Empty;
            Issue = Issues[0];

            AppliquerFiltres();
            var selection = PatientSelectionne;
            // SetProperty ignores the same reference, so the value is set to null first, and
            // setting it back then raises PropertyChanged for the updated patient.
            PatientAffiche = null;
            PatientAffiche = selection;
        }
        catch
        {
            // Any exception from the save or the local update ends here; the note and outcome are
            // kept.
            Erreur = "L'appel n'a pas pu être enregistré. Réessayez.";
        }
        finally
        {
            Enregistrement = false;
        }
    }

    #endregion

    #region INavigationAware

    /// <summary>
    /// Prism calls this on each navigation to the tab. The list loads the first time, and again
    /// only if no load has succeeded yet; after that only RefreshCommand reloads it.
    /// </summary>
    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        if (_charge)
        {
            return;
        }

        await LoadAsync();
    }

    /// <summary>
    /// Returning true makes Prism reuse this view and view model when the tab is navigated to
    /// again, which keeps the loaded list, filters and selection.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    #endregion

    #region AppCommand

    /// <summary>
    /// Static entry that opens this tab, carrying the caption, icons and tooltip shown for it; its
    /// action navigates TabRegion to ChroniquesNonRevenusView.
    /// </summary>
    public static DalvoNo.Core.Base.AppCommand AppCommand { get; set; } = new DalvoNo.Core.Base.AppCommand(async () => await AppCommandAction()) { Caption = "Chroniques non revenus", Icon1Path = ("pack://application:,,,/" + "Ressources/Icons/ProjectionsSidebar1.png"), Icon2Path = ("pack://application:,,,/" + "Ressources/Icons/ProjectionsSidebar2.png"), ToolTip = "Patients sous traitement long qui n\'ont pas renouvelé : téléphone, dernier passage, appels" };

    /// <summary>
    /// Navigation runs on the UI dispatcher, so the command can be invoked from any thread.
    /// </summary>
    private static async Task AppCommandAction()
        => await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => DalvoNo.Modules.Principal.PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(ChroniquesNonRevenusView)));

    #endregion
}
