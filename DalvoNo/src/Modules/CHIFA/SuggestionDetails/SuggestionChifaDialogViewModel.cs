using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Base;
using DalvoNo.Modules.CHIFA.Services;
using DalvoNo.Modules.Sorties.Ventes.VenteChifa;
using System.Collections.ObjectModel;

namespace DalvoNo.Modules.CHIFA.SuggestionDetails;

public class ChangementItem : BindableBase
{
    private bool _isAccepte;
    public ChangementLigne Changement { get; }

    /// <summary>Le pharmacien peut écarter un changement qu'il ne veut pas — la case est cochée
    /// par défaut, sauf pour une substitution.</summary>
    public bool IsAccepte { get => _isAccepte; set => SetProperty(ref _isAccepte, value); }

    /// <summary>Une substitution (autre produit, plus cher, marge 0% garantie) se distingue
    /// d'un simple rachat de lot d'un produit déjà en panier — ce n'est pas le même geste.</summary>
    public bool EstSubstitution => Changement.EstSubstitution;

    public string Libelle => Changement.EstSubstitution
        ? $"Remplacer « {Changement.ProduitActuelNom} » par « {Changement.ProduitSuggereNom} » (générique) — lot {Changement.LotSuggereLot} à {Changement.PrixVenteSuggere:N2} DA"
        : $"{Changement.ProduitActuelNom} : lot {Changement.LotSuggereLot} à {Changement.PrixVenteSuggere:N2} DA (à la place du lot actuel)";

    /// <summary>Chiffré aussi dans la vue: accepter un changement a un prix, le pharmacien doit
    /// le voir d'un geste d'œil, pas avoir à comparer deux colonnes mentalement.</summary>
    public string GainLigneStr => $"{Changement.GainLigne:+0.00;-0.00} DA";

    /// <summary>Vide quand la ligne n'apporte aucun gain de majoration.</summary>
    public string GainMajorationLigneStr => Changement.GainMajorationLigne == 0
        ? string.Empty
        : $"dont majoration {Changement.GainMajorationLigne:+0.00;-0.00} DA";

    public ChangementItem(ChangementLigne changement)
    {
        Changement = changement;
        // Substitutions start unticked, so a different product is only applied when the pharmacist
        // ticks it explicitly.
        _isAccepte = !changement.EstSubstitution;
    }
}

public sealed record JustificationAffichee(string Produit, string Explication, string DetailTechnique);

public sealed record AlternativeAffichee(string RaisonGlobale, string EcartStr);

public class SuggestionChifaDialogViewModel : BindableBase, IDialogAware
{
    private bool _objectifMajorationMax;
    public AppCommand AppliquerCommand { get; }
    public AppCommand IgnorerCommand { get; }
    public AppCommand<string> CloseCommand { get; }

    private string _title = "Suggestion de combinaison — détails du calcul";
    public ObservableCollection<ChangementItem> Changements { get; } = [];
    public ObservableCollection<JustificationAffichee> Justifications { get; } = [];
    public ObservableCollection<AlternativeAffichee> Alternatives { get; } = [];

    /// <summary>Leviers de majoration fournis par <see cref="ExplicationMajoration.Leviers"/>.</summary>
    public ObservableCollection<string> Leviers { get; } = [];

    public SuggestionChifaDialogViewModel()
    {
        AppliquerCommand = new AppCommand(
            Appliquer,
            () => Changements.Any(c => c.IsAccepte));

        // Retry is reused to signal Ignore, which the caller maps to Ignorer rather than Fermer.
        IgnorerCommand = new AppCommand(() =>
            RequestClose?.Invoke(new DialogResult(ButtonResult.Retry)));

        CloseCommand = new AppCommand<string>(_ =>
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
    }

    private void Appliquer()
    {
        var acceptes = Changements
            .Where(c => c.IsAccepte)
            .Select(c => c.Changement)
            .ToList();

        RequestClose?.Invoke(new DialogResult(
            ButtonResult.OK,
            new DialogParameters { { "acceptes", acceptes } }));
    }

    public string Title { get => _title; set => SetProperty(ref _title, value); }
    public SuggestionChifa? Suggestion { get; private set; }
    /// <summary>
    /// These strings show 0,00 DA while no suggestion is loaded yet.
    /// </summary>
    public string BeneficeActuelStr => $"{Suggestion?.BeneficeActuel ?? 0:N2} DA";
    public string BeneficeOptimalStr => $"{Suggestion?.BeneficeOptimal ?? 0:N2} DA";
    /// <summary>
    /// The plus sign is written literally, so a negative gain would show as "+-".
    /// </summary>
    public string GainStr => $"+{Suggestion?.GainPotentiel ?? 0:N2} DA";

    /// <summary>Deux options ne se lisent pas comme deux états posés l'un au-dessus de l'autre,
    /// mais comme deux objectifs concurrents — chacun garde son bénéfice net. Seul change le
    /// panier proposé: hérite du calcul déjà fait par <c>Optimiser</c>, rien n'est recalculé ici.</summary>
    public bool ADeuxObjectifs => Suggestion?.MajorationMax != null;

    public bool ObjectifMajorationMax
    {
        get => _objectifMajorationMax;
        set { if (SetProperty(ref _objectifMajorationMax, value)) { RaisePropertyChanged(nameof(ObjectifRentableSelectionne)); ChargerChangementsDeLObjectif(); } }
    }
    /// <summary>
    /// Setting false does nothing; the radio pair is only driven by ticking one of the two options.
    /// </summary>
    public bool ObjectifRentableSelectionne { get => !_objectifMajorationMax; set { if (value) ObjectifMajorationMax = false; } }

    /// <summary>Faux quand le moteur n'a rien à optimiser (panier déjà optimal, ou rien à proposer)
    /// — l'objectif rentable ne change alors rien au panier, et ne doit pas sembler sélectionnable.</summary>
    public bool PeutChoisirObjectifRentable => (Suggestion?.Changements.Count ?? 0) > 0;

    public string ObjectifRentableLibelle => Suggestion is null ? string.Empty
        : PeutChoisirObjectifRentable
            ? $"Le plus rentable — bénéfice {Suggestion.BeneficeOptimal:N2} DA (dont majoration {Suggestion.MajorationOptimale:N2} DA)"
            : $"Le plus rentable — c'est déjà ce que sert le panier ({Suggestion.BeneficeActuel:N2} DA)";

    public string ObjectifMajorationLibelle => Suggestion?.MajorationMax is null ? string.Empty
        : $"Majoration maximale — {Suggestion.MajorationMax.Majoration:N2} DA (bénéfice {Suggestion.MajorationMax.Benefice:N2} DA)";

    /// <summary>Explique le choix de majoration autrement que par deux chiffres juxtaposés —
    /// dire ce qu'on sacrifie rend la boucle complète, pas simplement informative.</summary>
    public string ObjectifMajorationEcartStr
    {
        get
        {
            var opt = Suggestion?.MajorationMax;
            if (opt is null) return string.Empty;
            // Surcharge gained relative to the profitable basket, e.g. 120.00 − 80.00 gives
            // "+40.00 DA".
            var gainMajoration = opt.Majoration - Suggestion!.MajorationOptimale;
            // A negative profit gap is shown as a positive amount given up, e.g. −15.50 shows
            // "15.50 DA".
            return opt.EcartBenefice < 0
                ? $"+{gainMajoration:N2} DA de majoration, contre {Math.Abs(opt.EcartBenefice):N2} DA de bénéfice total abandonnés."
                : $"+{gainMajoration:N2} DA de majoration, sans perte de bénéfice.";
        }
    }

    private void ChargerChangementsDeLObjectif()
    {
        // With the maximum-surcharge objective selected but no such option, this falls back to the
        // profitable basket; a null suggestion yields an empty list.
        var changements = _objectifMajorationMax && Suggestion?.MajorationMax is not null
            ? Suggestion.MajorationMax.Changements
            : Suggestion?.Changements;
        // Switching objective discards previous items and their ticks, so each switch restarts
        // from the default ticks.
        Changements.Clear();
        foreach (var c in changements ?? [])
        {
            var item = new ChangementItem(c);
            // Ticking or unticking a line must re-evaluate Apply, which stays disabled while no
            // line is accepted.
            item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ChangementItem.IsAccepte)) AppliquerCommand.RaiseCanExecuteChanged(); };
            Changements.Add(item);
        }
        AppliquerCommand.RaiseCanExecuteChanged();
    }
    public string EnveloppeSubStr => $"{Suggestion?.Selection.Optimal.Simulation.EnveloppeSub ?? 0:N2}";
    public string EnveloppeType2Str => $"{Suggestion?.Selection.Optimal.Simulation.EnveloppeType2 ?? 0:N2}";
    public string EnveloppeLocalStr => $"{Suggestion?.Selection.Optimal.Simulation.EnveloppeLocal ?? 0:N2}";
    /// <summary>
    /// Any type other than 1 to 3, or no suggestion, reads as no qualifying surcharge.
    /// </summary>
    public string TypeMajorationLibelle => Suggestion?.Selection.Optimal.Simulation.TypeMajoration switch
    {
        1 => "Type 1 — substitution générique",
        2 => "Type 2 — toutes lignes ≤ tarif de référence",
        3 => "Type 3 — produits locaux",
        _ => "Aucune majoration qualifiante",
    };

    /// <summary>Enveloppe retenue × taux = majoration ajoutée au bénéfice net.</summary>
    public string EnveloppeRetenueStr => ExplicationMajoration.EnveloppeRetenue(Suggestion?.Selection.Optimal.Simulation);
    public bool ADesLeviers => Leviers.Count > 0;

    /// <summary>Cache du comptoir vide au démarrage (aucun dossier CHIFA traité depuis l'installation):
    /// le moteur ne peut pas comparer ce qu'il ne connaît pas, les lignes non hydratées passent seules.</summary>
    public bool HydratationIncomplete => Suggestion?.HydratationIncomplete ?? false;

    /// <summary>Vrai dès qu'au moins une ligne du panier reçoit un produit différent.</summary>
    public bool ComporteSubstitution => Suggestion?.ComporteSubstitution ?? false;

    public bool CanCloseDialog() => true;
    public void OnDialogClosed() { }
    public void OnDialogOpened(IDialogParameters parameters)
    {
        Suggestion = parameters.GetValue<SuggestionChifa>("suggestion");

        // Panier déjà optimal: aucun changement rentable, mais la majoration peut tout de même
        // s'améliorer — on bascule l'affichage vers celui-ci plutôt que de montrer un panier vide.
        _objectifMajorationMax = Suggestion.Changements.Count == 0 && Suggestion.MajorationMax is not null;

        ChargerChangementsDeLObjectif();

        // Several lines can share a product; the first line's commercial name labels it, and "?"
        // stands in when the product is not loaded.
        var nomsLignes = Suggestion.Selection.Optimal.Simulation.Lignes
            .GroupBy(l => l.ProduitId)
            .ToDictionary(g => g.Key, g => g.First().LotChoisi.Produit?.NomCommercial ?? "?");
        var typeRetenu = Suggestion.Selection.Optimal.Simulation.TypeMajoration;
        Justifications.Clear();
        foreach (var j in Suggestion.Selection.Optimal.Justifications)
            Justifications.Add(new JustificationAffichee(
                nomsLignes.TryGetValue(j.ProduitId, out var nom) ? nom : "?",
                ExplicationMajoration.Ligne(j, typeRetenu),
                j.Raison));

        Leviers.Clear();
        foreach (var levier in ExplicationMajoration.Leviers(Suggestion.Selection.Optimal.Simulation))
            Leviers.Add(levier);

        Alternatives.Clear();
        foreach (var alt in Suggestion.Selection.Alternatives)
            Alternatives.Add(new AlternativeAffichee(alt.RaisonGlobale, $"{alt.EcartAvecOptimal:N2} DA"));
        // An empty property name tells WPF bindings that every property changed, refreshing all
        // computed strings after Suggestion is set.
        RaisePropertyChanged(string.Empty);
        AppliquerCommand.RaiseCanExecuteChanged();
    }
    public event Action<IDialogResult>? RequestClose;
}
