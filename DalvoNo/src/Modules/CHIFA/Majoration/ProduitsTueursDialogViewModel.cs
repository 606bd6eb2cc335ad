/*
 * Shows, in a dialog, the stock products that the service reports as closing the reference-tariff
 * majoration, and lets the user filter them by search words and two toggles. OnDialogOpened runs
 * first: it reads the cart codes and the probable products from the dialog parameters, then starts
 * ChargerAsync without awaiting it. ChargerAsync joins each loaded product to its probable entry
 * by product id and sorts the result into _tous. Filtrer then rebuilds the bound Produits
 * collection, and the search and toggle setters rerun it whenever their value changes. Closing the
 * dialog cancels the shared token so that a load still running stops.
 */
using System.Collections.ObjectModel;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Base;
using DalvoNo.Infrastructure.Text;
using DalvoNo.Modules.CHIFA.Services;

namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>
/// « Produits tueurs » du panneau latéral : les médicaments que ce pharmacien a
/// en stock et qui ferment la majoration tarif de référence. Le panneau
/// toujours ouvert coûte de la place d'écran, la boîte de dialogue non —
/// c'est le même contenu, simplement monté à la demande.
///
/// <para>La liste est celle du <see cref="ProduitsTueursMajorationService"/> :
/// les médicaments dont l'ordonnance porte déjà une ligne sont passés en tête,
/// devant les tueurs probables <b>pour ce patient</b>.</para>
/// </summary>
public class ProduitsTueursDialogViewModel : BindableBase, IDialogAware
{
    private readonly ProduitsTueursMajorationService _service;
    /// <summary>
    /// Cancelled by OnDialogClosed. A load that is cancelled returns before Filtrer, so the bound
    /// lists are not touched after the window is gone.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private string? _echec;
    /// <summary>
    /// Full sorted list. Produits is only the filtered view of it, and both stay empty until the
    /// first load ends.
    /// </summary>
    private IReadOnlyList<ProduitTueurItem> _tous = [];

    public ProduitsTueursDialogViewModel(ProduitsTueursMajorationService service)
    {
        _service = service;

        CloseCommand = new AppCommand<string>(_ =>
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
    }

    public AppCommand<string> CloseCommand { get; }

    /// <summary>
    /// Null or empty input gives an empty string. Otherwise accents are stripped and letters
    /// upper-cased, so "amoxicilline é" becomes "AMOXICILLINE E"; search tokens are compared
    /// ordinally with Botte, so both sides need this same form to match.
    /// </summary>
    internal static string Normaliser(string? texte) =>
        string.IsNullOrEmpty(texte) ? string.Empty : TextNormalizer.StripDiacritics(texte).ToUpperInvariant();

    public string Title => "Produits tueurs de majoration";

    public ObservableCollection<ProduitTueurItem> Produits { get; } = [];

    /// <summary>
    /// Starts true so that Message stays null before the first load completes.
    /// </summary>
    private bool _chargement = true;
    public bool Chargement { get => _chargement; private set => SetProperty(ref _chargement, value); }

    public string? Echec
    {
        get => _echec;
        // AEchec is computed from Echec, so its change is raised here as well.
        private set { SetProperty(ref _echec, value); RaisePropertyChanged(nameof(AEchec)); }
    }
    public bool AEchec => !string.IsNullOrEmpty(Echec);

    private string _recherche = string.Empty;
    public string Recherche
    {
        get => _recherche;
        // Null is stored as an empty string, and filtering runs only when the value really
        // changed.
        set { if (SetProperty(ref _recherche, value ?? string.Empty)) Filtrer(); }
    }

    // ── Tueurs probables ───────────────────────────────────────────────────

    private Dictionary<Guid, TueurProbable> _probables = [];
    public bool ADesProbables => _probables.Count > 0;

    private bool _probablesSeulement;
    public bool ProbablesSeulement
    {
        get => _probablesSeulement;
        set { if (SetProperty(ref _probablesSeulement, value)) Filtrer(); }
    }

    public string ProbablesLibelle => $"Probables pour ce patient seulement ({_probables.Count})";

    private bool _avecAlternativeSeulement;
    public bool AvecAlternativeSeulement
    {
        get => _avecAlternativeSeulement;
        set { if (SetProperty(ref _avecAlternativeSeulement, value)) Filtrer(); }
    }

    /// <summary>La règle, rappelée en tête de boîte : c'est cette ligne qui
    /// explique tous les « Oui » de la colonne Tueur.</summary>
    public string Regle =>
        "Une seule ligne remboursable AU-DESSUS de son tarif de référence — ou SANS tarif de référence — et la CNAS ne verse plus la majoration tarif de référence " +
        $"({ChifaRates.TauxMajInfTr * 100:0.##} % des montants remboursés) sur TOUTE l'ordonnance.";

    /// <summary>Le compte final : « vous en avez 7, dont 3 au-dessous ».</summary>
    public string Synthese
    {
        get
        {
            if (_tous.Count == 0) return string.Empty;
            // Items not flagged SansTarifRef count as above the tariff and the rest as without
            // one; for example, 7 items with 3 flagged give 4 above and 3 without.
            var dessus = _tous.Count(t => !t.SansTarifRef);
            var dessous = _tous.Count - dessus;
            var avecAlt = _tous.Count(t => t.AAlternative);
            return $"{_tous.Count} produits en stock : {dessus} au-dessus du TR, {dessous} sans TR — {avecAlt} ont une alternative en stock.";
        }
    }

    // ── Produits de l'ordonnance en cours ──────────────────────────────────

    public int NbAuPanier => _tous.Count(t => t.AuPanier);
    public bool AAuPanier => NbAuPanier > 0;
    public string AuPanierLibelle =>
        NbAuPanier == 1
            ? $"{NbAuPanier} produit de l'ordonnance en cours ferme la majoration tarif de référence — en tête de liste."
            : $"{NbAuPanier} produits de l'ordonnance en cours ferment la majoration tarif de référence — en tête de liste.";

    public string? Message
    {
        get
        {
            // No message while loading or after a failure. An empty _tous means nothing in stock
            // matches, while an empty Produits with a non-empty _tous means the filter hid
            // everything.
            if (Chargement || AEchec) return null;
            if (_tous.Count == 0) return "Aucun médicament en stock ne ferme la majoration tarif de référence.";
            return Produits.Count == 0 ? "Aucun produit ne correspond au filtre." : null;
        }
    }

    /// <summary>Contient tous les mots de la recherche.</summary>
    private void Filtrer()
    {
        // Every token must appear in Botte: "amox 500" gives "AMOX" and "500", and an item is kept
        // only if its Botte contains both.
        var jetons = string.IsNullOrWhiteSpace(_recherche)
            ? Array.Empty<string>()
            : Normaliser(_recherche).Split(' ', StringSplitOptions.RemoveEmptyEntries);

        Produits.Clear();
        foreach (var p in _tous)
        {
            // Products already on the prescription stay visible even when only probable ones are
            // requested.
            if (_probablesSeulement && !p.EstProbable && !p.AuPanier) continue;
            if (_avecAlternativeSeulement && !p.AAlternative) continue;
            if (jetons.Length > 0 && !jetons.All(j => p.Botte.Contains(j, StringComparison.Ordinal))) continue;
            Produits.Add(p);
        }
        RaisePropertyChanged(nameof(Message));
    }

    private async Task ChargerAsync(IReadOnlyCollection<string> codesAuPanier)
    {
        Chargement = true;
        try
        {
            var charge = await _service.ChargerAsync(codesAuPanier, _cts.Token);
            Echec = charge.Echec;
            // Cart items come first, then items by descending probability (items with no probable
            // entry use -1 and go last), then already-dispensed products ahead of the others.
            _tous = charge.Tueurs
                .Select(t => new ProduitTueurItem(t,
                    _probables.TryGetValue(t.ProduitId, out var probable) ? probable : null))
                .OrderByDescending(i => i.AuPanier)
                .ThenByDescending(i => i.Probable?.Probabilite ?? -1)
                .ThenByDescending(i => i.Probable?.ProduitDejaServi == true)
                .ToList();
        }
        catch (OperationCanceledException) { /* fenêtre refermée */ return; }
        catch (Exception ex)
        {
            // Shows the innermost exception's message and empties the list; Chargement is still
            // reset in finally.
            Echec = ex.GetBaseException().Message;
            _tous = [];
        }
        finally { Chargement = false; }

        // Reached only when the load was not cancelled. Synthese and the cart properties are
        // computed from _tous, so their changes are raised by hand.
        Filtrer();
        RaisePropertyChanged(nameof(Synthese));
        RaisePropertyChanged(nameof(NbAuPanier));
        RaisePropertyChanged(nameof(AAuPanier));
        RaisePropertyChanged(nameof(AuPanierLibelle));
    }

    // ── IDialogAware ───────────────────────────────────────────────────────

    public event Action<IDialogResult>? RequestClose;
    public bool CanCloseDialog() => true;
    /// <summary>
    /// Ends a pending ChargerAsync through its token.
    /// </summary>
    public void OnDialogClosed() => _cts.Cancel();

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // A missing or null parameter gives an empty list of codes.
        var au = parameters.TryGetValue<List<string>>("codesAuPanier", out var codes) && codes != null ? codes : new List<string>();

        // When several entries share a product id, only the first one is kept.
        if (parameters.TryGetValue<List<TueurProbable>>("probables", out var probables) && probables != null)
            _probables = probables.GroupBy(p => p.Tueur.ProduitId).ToDictionary(g => g.Key, g => g.First());
        // The toggle defaults to on when any probable entry exists. The field is set directly so
        // no filtering runs on the still-empty list, and the change is raised by hand.
        _probablesSeulement = _probables.Count > 0;
        RaisePropertyChanged(nameof(ProbablesSeulement));
        RaisePropertyChanged(nameof(ADesProbables));
        RaisePropertyChanged(nameof(ProbablesLibelle));

        // Fire-and-forget: ChargerAsync catches its own exceptions and reports them through Echec.
        _ = ChargerAsync(au);
    }
}
