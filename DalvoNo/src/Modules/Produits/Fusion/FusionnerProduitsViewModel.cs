using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.UI.Collections;
using DalvoNo.Core.UI.Grid;

namespace DalvoNo.Modules.Produits.Fusion;

/// <summary>
/// Sélection en lot des produits doublons à fondre. Chargement unique du catalogue
/// (<see cref="ProduitsRepository.GetMergeCandidatesAsync"/>) puis tout se passe en mémoire :
/// recherche multi-champ, tri sur tout le jeu puis découpage.
/// </summary>
public class FusionnerProduitsViewModel : BindableBase, IDialogAware
{
    private readonly ProduitsRepository _repository;
    /// <summary>
    /// Full candidate set loaded once; every filter and sort rebuild starts from this list and
    /// never queries again.
    /// </summary>
    private List<ProduitMergeCandidate> _all = new();
    private ProduitMergeCandidate? _principal;
    private bool _isBusy;
    /// <summary>
    /// True while a rebuild is posted on the dispatcher, so further changes in the same burst add
    /// nothing.
    /// </summary>
    private bool _rebuildQueued;

    public string Title => "Fusionner des produits";

    /// <summary>Tous les candidats chargés en mémoire (filtrés par <see cref="SearchText"/>).</summary>
    public RangeObservableCollection<ProduitMergeCandidate> Produits { get; } = new();

    /// <summary>Sélection multi-page — alimentée par la sélection de chaque page.</summary>
    public ObservableCollection<ProduitMergeCandidate> SelectedProduits { get; } = new();

    // ───────── Recherche & tri (multi-critère, en mémoire) ─────────

    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value)) QueueRebuild();
        }
    }

    /// <summary>Colonne de tri. Filtre puis tri sur l'ensemble du catalogue, avant pagination.</summary>
    private string _sortMember = nameof(ProduitMergeCandidate.NomCommercial);
    public string SortMember
    {
        get => _sortMember;
        set
        {
            if (SetProperty(ref _sortMember, value)) QueueRebuild();
        }
    }

    private GridSortDirection _sortDirection = GridSortDirection.Ascending;
    public GridSortDirection SortDirection
    {
        get => _sortDirection;
        set
        {
            if (SetProperty(ref _sortDirection, value)) QueueRebuild();
        }
    }

    private int _pageIndex = 1;
    public int PageIndex
    {
        get => _pageIndex;
        set => SetProperty(ref _pageIndex, value);
    }

    /// <summary>Enregistrement retenu : ses propriétés sont affichées telles quelles, ses lots sont conservés.</summary>
    public ProduitMergeCandidate? Principal
    {
        get => _principal;
        set
        {
            if (SetProperty(ref _principal, value))
            {
                RaisePropertyChanged(nameof(HasPrincipal));
                RaiseState();
            }
        }
    }

    public bool HasPrincipal => _principal is not null;

    /// <summary>Nombre de produits qui seront fusionnés (toute la sélection moins le gagnant).</summary>
    public int CopyCount => SelectedProduits.Count(c => _principal is null || c.Id != _principal.Id);

    /// <summary>
    /// Merging into an inactive principal is refused, not just warned about.
    /// </summary>
    public bool CanFusionner => _principal is not null && _principal.Actif && CopyCount >= 1;

    /// <summary>Le produit gagnant est désactivé : fusionner y rattacherait son stock, qui
    /// deviendrait invisible à la vente.</summary>
    public bool HasInactiveWinnerWarning => _principal is not null && !_principal.Actif;

    public string InactiveWinnerWarning => _principal is null || _principal.Actif
        ? string.Empty
        : "⛔ Le produit principal « " + _principal.NomCommercial + " » est désactivé. "
          + "Réactivez-le (case « Actif » dans la grille Produits) avant de fusionner — "
          + "sinon le stock fusionné deviendrait invisible à la vente.";

    /// <summary>Doublons de type différent du gagnant : on fond rarement deux produits logiques,
    /// mais ce garde-fou évite qu'une sélection au clic trop rapide passe inaperçue.</summary>
    public IReadOnlyList<ProduitMergeCandidate> MismatchedCopies =>
        _principal is null
            ? Array.Empty<ProduitMergeCandidate>()
            : SelectedProduits.Where(c => c.Id != _principal.Id && c.Type != _principal.Type).ToList();

    public bool HasMismatchWarning => MismatchedCopies.Count > 0;

    public string MismatchWarning
    {
        get
        {
            var mismatch = MismatchedCopies;
            if (mismatch.Count == 0) return string.Empty;
            var noms = string.Join(", ", mismatch.Select(c => $"« {c.NomCommercial} » ({c.Type})"));
            return $"⚠ {mismatch.Count} produit(s) sélectionné(s) ne sont pas du même type que le principal " +
                   $"« {_principal?.NomCommercial} » ({_principal?.Type}) : {noms}.\n" +
                   "Vérifiez qu'il s'agit bien de doublons du MÊME produit avant de fusionner.";
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value)) RaiseState();
        }
    }

    public string Summary
    {
        get
        {
            if (_principal is null) return "Cochez les doublons, puis choisissez le produit principal à conserver. "
                + "Pour les trouver : cliquez un en-tête de colonne (Code CNAS, Tarif réf., Produit…) "
                + "— le tri porte sur tout le catalogue, donc les doublons se retrouvent côte à côte ; "
                + "ou collez un code CNAS dans la recherche.";
            if (CopyCount == 0) return "Cochez au moins un autre produit à fusionner dans le principal.";
            return $"{CopyCount} produit(s) seront fusionné(s) dans « {_principal.NomCommercial} » puis "
                 + "DÉSACTIVÉ(s) (statut Actif décoché) — sans suppression. Leurs lots en stock, commandes, produits manquants et historique analytique "
                 + "seront rattachés au produit principal. Les copies désactivées restent en base "
                 + "(catalogue synchronisé) mais deviennent invisibles à la vente/scan/recherche.";
        }
    }

    // ───────── Commandes ─────────

    public DelegateCommand FusionnerCommand { get; }
    public DelegateCommand AnnulerCommand { get; }
    public DelegateCommand ClearCommand { get; }

    public event Action<IDialogResult>? RequestClose;

    public FusionnerProduitsViewModel(ProduitsRepository repository)
    {
        _repository = repository;

        // Only Principal and IsBusy are observed; selection changes reach the command through
        // RaiseState.
        FusionnerCommand = new DelegateCommand(Fusionner, () => CanFusionner && !IsBusy)
            .ObservesProperty(() => Principal)
            .ObservesProperty(() => IsBusy);
        AnnulerCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
        ClearCommand = new DelegateCommand(ClearSelection);
    }

    // ───────── Recherche / tri / pagination (local) ─────────

    /// <summary>
    /// Reconstruit après drainage du dispatcher : <c>_rebuildQueued</c> coalesce les rafales
    /// de changements de recherche/tri en un seul rebuild.
    /// </summary>
    private void QueueRebuild()
    {
        if (_rebuildQueued) return;
        var dispatcher = Application.Current?.Dispatcher;
        // Without a WPF application (e.g. in tests) the filter runs synchronously.
        if (dispatcher is null) { ApplyFilter(); return; }
        _rebuildQueued = true;
        // Background priority lets pending input and rendering finish first, so a burst of
        // keystrokes produces a single rebuild.
        _ = dispatcher.BeginInvoke(() =>
        {
            _rebuildQueued = false;
            ApplyFilter();
        }, DispatcherPriority.Background);
    }

    private void ApplyFilter()
    {
        var term = (_searchText ?? string.Empty).Trim();
        IEnumerable<ProduitMergeCandidate> query = _all;
        if (term.Length > 0)
        {
            query = _all.Where(c =>
                c.NomCommercial?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                || c.Fabricant?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                || c.CodeCNAS?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // Tri SUR LE JEU ENTIER (avant découpage) — sinon l'en-tête ne trie que la page affichée.
        var filtered = query.ToList();
        filtered.Sort(Comparer);
        Produits.ReplaceAll(filtered);
        // After each rebuild the view returns to the first page, since the previous page index may
        // no longer exist.
        PageIndex = 1;
    }

    private int Comparer(ProduitMergeCandidate a, ProduitMergeCandidate b)
    {
        var c = CompareValeurs(SortKey(a), SortKey(b));
        if (_sortDirection == GridSortDirection.Descending) c = -c;
        if (c != 0) return c;
        // Ties in the sort key fall back to the product name, always ascending whatever the
        // direction, so equal keys keep a stable order.
        return string.Compare(a.NomCommercial, b.NomCommercial, StringComparison.CurrentCulture);
    }

    private object? SortKey(ProduitMergeCandidate c) => _sortMember switch
    {
        nameof(ProduitMergeCandidate.CodeCNAS) => c.CodeCNAS,
        nameof(ProduitMergeCandidate.TarifRef) => c.TarifRef,
        nameof(ProduitMergeCandidate.Type) => c.Type,
        nameof(ProduitMergeCandidate.Fabricant) => c.Fabricant,
        nameof(ProduitMergeCandidate.QteStock) => c.QteStock,
        nameof(ProduitMergeCandidate.Actif) => c.Actif,
        _ => c.NomCommercial
    };

    private static int CompareValeurs(object? a, object? b)
    {
        if (ReferenceEquals(a, b)) return 0;
        // Null keys sort before any value; the Descending inversion moves them to the end.
        if (a is null) return -1;
        if (b is null) return 1;
        // Only same-type values are compared natively; otherwise the comparison falls back to
        // their text, which also covers a nullable tariff against a string.
        if (a is IComparable ca && a.GetType() == b.GetType()) return ca.CompareTo(b);
        return string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCulture);
    }

    private void OnCandidateSelectionChanged(ProduitMergeCandidate candidate)
    {
        if (candidate.IsSelected)
        {
            if (!SelectedProduits.Contains(candidate)) SelectedProduits.Add(candidate);
            // The first item checked becomes the principal by default; the user can then choose
            // another.
            if (_principal is null) _principal = candidate;
        }
        else
        {
            SelectedProduits.Remove(candidate);
            if (ReferenceEquals(_principal, candidate))
                _principal = SelectedProduits.FirstOrDefault();
        }
        RaisePropertyChanged(nameof(Principal));
        RaisePropertyChanged(nameof(HasPrincipal));
        RaiseState();
    }

    private void ClearSelection()
    {
        // Unchecking each item triggers the callback, which already removes it from the selection;
        // Clear afterwards covers items no longer present in the loaded list.
        foreach (var c in SelectedProduits.ToList()) c.IsSelected = false;
        SelectedProduits.Clear();
        Principal = null;
        ApplyFilter();
    }

    private void RaiseState()
    {
        RaisePropertyChanged(nameof(CopyCount));
        RaisePropertyChanged(nameof(CanFusionner));
        RaisePropertyChanged(nameof(Summary));
        RaisePropertyChanged(nameof(MismatchedCopies));
        RaisePropertyChanged(nameof(HasMismatchWarning));
        RaisePropertyChanged(nameof(MismatchWarning));
        RaisePropertyChanged(nameof(HasInactiveWinnerWarning));
        RaisePropertyChanged(nameof(InactiveWinnerWarning));
        FusionnerCommand.RaiseCanExecuteChanged();
    }

    private void Fusionner()
    {
        if (_principal is null) return;

        // Distinct guards against the same Id being selected twice; the principal is never counted
        // among the products to merge.
        var loserIds = SelectedProduits
            .Where(c => c.Id != _principal.Id)
            .Select(c => c.Id)
            .Distinct()
            .ToList();
        if (loserIds.Count == 0) return;

        var parameters = new DialogParameters
        {
            { "winnerId", _principal.Id },
            { "winnerName", _principal.NomCommercial },
            { "loserIds", loserIds }
        };
        RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, parameters));
    }

    // ───────── IDialogAware ─────────

    public bool CanCloseDialog() => !IsBusy;
    public void OnDialogClosed() { }

    /// <summary>
    /// async void is required by the IDialogAware signature; exceptions from loading are caught
    /// and reported here.
    /// </summary>
    public async void OnDialogOpened(IDialogParameters parameters)
    {
        try
        {
            await ChargerAsync(parameters);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Impossible de charger les produits : " + ex.Message, Title,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public async Task ChargerAsync(IDialogParameters? parameters)
    {
        try
        {
            IsBusy = true;
            var rows = await _repository.GetMergeCandidatesAsync();
            // Each candidate receives the callback so that checking it updates the multi-page
            // selection in the view model.
            _all = rows.Select(r => new ProduitMergeCandidate(OnCandidateSelectionChanged)
            {
                Id = r.Id,
                NomCommercial = r.NomCommercial,
                Type = r.Type,
                Fabricant = r.Fabricant,
                QteStock = r.QteStock,
                Actif = r.Actif,
                CodeCNAS = r.CodeCNAS,
                TarifRef = r.TarifRef
            }).ToList();

            // Pré-sélection passée par l'appelant :
            // l'opérateur arrive prêt, il n'a plus qu'à confirmer le principal.
            if (parameters is not null
                && parameters.TryGetValue<Guid>("winnerId", out var preId)
                && preId != Guid.Empty)
            {
                var pre = _all.FirstOrDefault(c => c.Id == preId);
                // Checking the pre-selected item goes through OnCandidateSelectionChanged, which
                // makes it the principal since none exists yet.
                if (pre is not null) pre.IsSelected = true;
            }

            // Le set est chargé en mémoire ici ; la recherche/tri/découpage
            // devient ensuite purement locale.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) { ApplyFilter(); return; }
            // ApplyFilter replaces a bound collection, so it runs on the UI thread.
            await dispatcher.InvokeAsync(ApplyFilter);
        }
        finally
        {
            // The finally block releases IsBusy even if loading fails, so the dialog can still be
            // closed.
            IsBusy = false;
        }
    }
}

/// <summary>Ligne de la grille de fusion : la case lève un événement vers le ViewModel,
/// qui maintient la sélection multi-page.</summary>
public class ProduitMergeCandidate : BindableBase
{
    private readonly Action<ProduitMergeCandidate>? _onSelectionChanged;
    private bool _isSelected;

    public ProduitMergeCandidate(Action<ProduitMergeCandidate>? onSelectionChanged)
    {
        _onSelectionChanged = onSelectionChanged;
    }

    public Guid Id { get; set; }
    public string? NomCommercial { get; set; }
    public string? Type { get; set; }
    public string? Fabricant { get; set; }
    public decimal QteStock { get; set; }
    public bool Actif { get; set; }
    /// <summary>Code CNAS — clé de rapprochement : dupliquer une fiche
    /// donne un Id différent alors que le produit pharmaceutique est le même.</summary>
    public string? CodeCNAS { get; set; }
    /// <summary>TarifRéférence — prix administratif CNAS : deux fiches à CodeCNAS identique
    /// mais tarifs différents trahissent des produits différents (faux doublon).</summary>
    public decimal? TarifRef { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The callback fires only on a real change, so setting the same value twice does not
            // add a duplicate.
            if (SetProperty(ref _isSelected, value)) _onSelectionChanged?.Invoke(this);
        }
    }
}
