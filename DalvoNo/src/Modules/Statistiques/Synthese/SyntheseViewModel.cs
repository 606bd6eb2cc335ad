/*
 * Drives a summary banner that any screen fills by publishing a result made of findings,
 * recommendations and the figures behind them. Publier copies that result into bindable properties
 * on the UI thread and clears any earlier AI reading. The user can then ask an AI service for a
 * complementary reading. The prompt is built from the same figures and already-shown findings. A
 * generation counter, bumped by each publication and captured before the AI call, lets a late
 * reply be discarded once newer data has been published.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using DalvoNo.Modules.Core.AI;

namespace DalvoNo.Modules.Statistiques.Synthese;

/// <summary>
/// Bandeau à instancier dans n'importe quel ViewModel d'écran :
/// <code>Synthese = new("Marge &amp; rentabilité");</code>
/// puis, en fin de <c>LoadAsync()</c> :
/// <code>Synthese.Publier(() => MargeSynthese.Construire(vm, ...), periode: ...);</code>
/// </summary>
public sealed class SyntheseViewModel : BindableBase
{
    private readonly string _ecran;
    /// <summary>
    /// Bumped by every publication; an AI call whose captured value no longer matches is stale.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Source of Donnees and of the prompt. Publier replaces null with Vide, so it is never null.
    /// </summary>
    private SyntheseResultat _resultat = SyntheseResultat.Vide;
    private string _periode = string.Empty;

    private IReadOnlyList<Constat> _constats = Array.Empty<Constat>();
    private IReadOnlyList<Recommandation> _recommandations = Array.Empty<Recommandation>();
    private bool _hasContenu;
    private bool _hasRecommandations;
    private bool _isReplie;
    private bool _isAnalyseEnCours;
    private IReadOnlyList<string> _conclusionsIA = Array.Empty<string>();
    private IReadOnlyList<string> _recommandationsIA = Array.Empty<string>();
    private bool _hasAnalyseIA;
    private string _erreurIA;

    public SyntheseViewModel(string ecran)
    {
        _ecran = ecran;

        // Enabled only when idle with a non-empty result. Appliquer also raises CanExecuteChanged
        // explicitly, because SetProperty raises nothing when the same list instance is published
        // again.
        AnalyserIACommand = new DelegateCommand(async () => await AnalyserIAAsync(),
                () => !IsAnalyseEnCours && !_resultat.EstVide)
            .ObservesProperty(() => IsAnalyseEnCours)
            .ObservesProperty(() => Constats);

        BasculerCommand = new DelegateCommand(() => IsReplie = !IsReplie);
    }

    public DelegateCommand AnalyserIACommand { get; }
    public DelegateCommand BasculerCommand { get; }

    public IReadOnlyList<Constat> Constats { get => _constats; private set => SetProperty(ref _constats, value); }
    public IReadOnlyList<Recommandation> Recommandations { get => _recommandations; private set => SetProperty(ref _recommandations, value); }
    /// <summary>The figures the findings rest on, as published.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Donnees => _resultat.Donnees;
    public bool HasContenu { get => _hasContenu; private set => SetProperty(ref _hasContenu, value); }
    public bool HasRecommandations { get => _hasRecommandations; private set => SetProperty(ref _hasRecommandations, value); }
    public bool IsReplie { get => _isReplie; set => SetProperty(ref _isReplie, value); }

    public bool IsAnalyseEnCours { get => _isAnalyseEnCours; private set => SetProperty(ref _isAnalyseEnCours, value); }
    public IReadOnlyList<string> ConclusionsIA { get => _conclusionsIA; private set => SetProperty(ref _conclusionsIA, value); }
    public IReadOnlyList<string> RecommandationsIA { get => _recommandationsIA; private set => SetProperty(ref _recommandationsIA, value); }
    public bool HasAnalyseIA { get => _hasAnalyseIA; private set => SetProperty(ref _hasAnalyseIA, value); }
    public string ErreurIA { get => _erreurIA; private set => SetProperty(ref _erreurIA, value); }

    /// <summary>
    /// Recalcule l'affichage local sur le thread UI et efface l'analyse IA
    /// précédente.
    /// </summary>
    public void Publier(SyntheseResultat resultat, string periode = null)
    {
        void Appliquer()
        {
            _generation++;
            _resultat = resultat ?? SyntheseResultat.Vide;
            _periode = periode ?? string.Empty;

            Constats = _resultat.Constats;
            Recommandations = _resultat.Recommandations;
            // Donnees has no backing field, so its change must be announced by hand.
            RaisePropertyChanged(nameof(Donnees));
            HasRecommandations = _resultat.Recommandations.Count > 0;
            HasContenu = !_resultat.EstVide;

            // Previous AI output described the old figures, so it is cleared.
            ConclusionsIA = Array.Empty<string>();
            RecommandationsIA = Array.Empty<string>();
            HasAnalyseIA = false;
            ErreurIA = null;

            AnalyserIACommand.RaiseCanExecuteChanged();
        }

        // With no dispatcher or already on the UI thread, the update runs inline. Otherwise Invoke
        // waits for it, so the state is current when Publier returns.
        var d = Application.Current?.Dispatcher;
        if (d == null || d.CheckAccess()) Appliquer();
        else d.Invoke(Appliquer);
    }

    /// <summary>
    /// Variante sûre : un calcul qui plante n'arrête pas le chargement de
    /// l'écran — le bandeau reste simplement vide.
    /// </summary>
    public void Publier(Func<SyntheseResultat> regles, string periode = null)
    {
        SyntheseResultat resultat;
        // Any exception from the rules gives the empty result, which sets HasContenu to false and
        // hides the banner content.
        try { resultat = regles(); }
        catch { resultat = SyntheseResultat.Vide; }
        Publier(resultat, periode);
    }

    private async Task AnalyserIAAsync()
    {
        if (IsAnalyseEnCours || _resultat.EstVide) return;

        // Captured before the await, so it can be compared with the counter once the reply
        // arrives.
        int generation = _generation;
        IsAnalyseEnCours = true;
        ErreurIA = null;
        try
        {
            var ia = Prism.Ioc.ContainerLocator.Container.Resolve<IAIService>();
            string prompt = ConstruirePrompt(_ecran, _periode, _resultat);

            // Sends only the text prompt, with no byte attachments, and expects JSON that
            // deserialises into SyntheseIAReponse.
            var resultat = await ia.AnalyzeInvoiceAsync<SyntheseIAReponse>(
                prompt, new List<byte[]>(), "Statistiques");

            // Le pharmacien a pu changer de période entre-temps : on jette.
            if (generation != _generation) return;

            if (resultat.Parsed == null)
            {
                ErreurIA = "L'analyse IA n'a pas pu être lue : " + (resultat.ParseError ?? "réponse vide");
                return;
            }

            ConclusionsIA = Nettoyer(resultat.Parsed.Conclusions);
            RecommandationsIA = Nettoyer(resultat.Parsed.Recommandations);
            // An empty list on both sides after cleaning is reported as the AI adding nothing.
            HasAnalyseIA = ConclusionsIA.Count > 0 || RecommandationsIA.Count > 0;
            if (!HasAnalyseIA) ErreurIA = "L'IA n'a rien ajouté aux conclusions ci-dessus.";
        }
        catch (Exception ex)
        {
            // An error from a stale request is not shown. In every case the finally block clears
            // the busy flag and re-enables the command.
            if (generation == _generation) ErreurIA = "Analyse IA indisponible : " + ex.Message;
        }
        finally
        {
            IsAnalyseEnCours = false;
        }
    }

    /// <summary>
    /// A null list becomes empty and blank lines are dropped. Leading bullet marks are removed, so
    /// "  - Réduire les achats " becomes "Réduire les achats", and at most six lines are kept per
    /// list.
    /// </summary>
    private static IReadOnlyList<string> Nettoyer(List<string> lignes) =>
        (lignes ?? new List<string>())
        .Where(l => !string.IsNullOrWhiteSpace(l))
        .Select(l => l.Trim().TrimStart('-', '•', '*', ' '))
        .Take(6)
        .ToList();

    /// <summary>Prompt public pour réutilisation.</summary>
    public static string ConstruirePrompt(string ecran, string periode, SyntheseResultat resultat)
    {
        // Builds the role, the screen and optional period, the numbered rules, the figures as "-
        // key : value", then the shown findings tagged with their level and the recommendations
        // tagged as such. A blank period ends the sentence right after the screen name.
        var sb = new StringBuilder();
        sb.AppendLine("Tu es un conseiller en gestion d'officine (pharmacie d'Algérie) intégré au logiciel DalvoNo.");
        sb.AppendLine("Le pharmacien consulte l'écran de statistiques « " + ecran + " »"
                      + (string.IsNullOrWhiteSpace(periode) ? "." : ", période : " + periode + "."));
        sb.AppendLine();
        sb.AppendLine("RÈGLES :");
        sb.AppendLine("1. Tu n'utilises QUE les chiffres du bloc DONNÉES ; tu n'en inventes ni n'en estimes aucun.");
        sb.AppendLine("2. Tu ne répètes pas les CONCLUSIONS DÉJÀ AFFICHÉES : tu apportes une lecture complémentaire");
        sb.AppendLine("   (liens entre les chiffres, causes plausibles, points à vérifier).");
        sb.AppendLine("3. Recommandations concrètes et réalisables par une officine (achats, stock, prix, caisse,");
        sb.AppendLine("   crédits, organisation). Aucun conseil médical, fiscal ou juridique.");
        sb.AppendLine("4. Français, phrases courtes, au plus 4 conclusions et 4 recommandations.");
        sb.AppendLine("5. Réponds en JSON strict : {\"conclusions\": [\"...\"], \"recommandations\": [\"...\"]}.");
        sb.AppendLine();
        sb.AppendLine("DONNÉES :");
        foreach (var d in resultat.Donnees) sb.AppendLine($"- {d.Key} : {d.Value}");
        sb.AppendLine();
        sb.AppendLine("CONCLUSIONS DÉJÀ AFFICHÉES :");
        foreach (var c in resultat.Constats) sb.AppendLine($"- [{c.Niveau}] {c.Texte}");
        foreach (var rec in resultat.Recommandations) sb.AppendLine($"- [Recommandation] {rec.Texte}");
        return sb.ToString();
    }
}
