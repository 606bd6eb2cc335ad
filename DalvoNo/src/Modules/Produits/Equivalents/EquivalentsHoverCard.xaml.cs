using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Preferences;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;

namespace DalvoNo.Modules.Produits.Equivalents;

/// <summary>
/// Carte de survol des équivalents DCI d'un produit : l'hôte fixe ProduitId
/// (ou LigneEntreeId / CodeCnas, résolus en produit) et la carte affiche la
/// fiche équivalents, puis, sur demande, l'encadré des grands consommateurs.
/// ProduitId vide → carte masquée.
/// </summary>
public partial class EquivalentsHoverCard : UserControl
{
    /// <summary>Produit survolé ; Guid.Empty masque la carte.</summary>
    public static readonly DependencyProperty ProduitIdProperty =
        DependencyProperty.Register(nameof(ProduitId), typeof(Guid), typeof(EquivalentsHoverCard),
            new PropertyMetadata(Guid.Empty, OnProduitIdChanged));

    /// <summary>
    /// Cache of the equivalents sheet per product, shared by every card. A null result is cached
    /// too, so a product without a sheet is not queried again for 30 s.
    /// </summary>
    private static readonly TimeSpan DureeCache = TimeSpan.FromSeconds(30);

    /// <summary>Cache des grands consommateurs : 5 min, contre 30 s pour la
    /// fiche équivalents.</summary>
    private static readonly TimeSpan DureeCacheConsommateurs = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Static caches keyed by product. Entries are never removed by age, they are only ignored once
    /// stale. The consumers cache alone is cleared when it reaches 500 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, (DateTime At, LigneCommandeSet? Set)> _cache = new();
    private static readonly ConcurrentDictionary<Guid, (DateTime At, List<GrandConsommateurEntry> Lignes)> _cacheConsommateurs = new();
    private static readonly TimeSpan DelaiConsommateurs = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Resolved lazily on first use and kept for the process. It stays null while no container can
    /// supply it, and it is tried again on the next access.
    /// </summary>
    private static CommandeRepository? _repository;
    private CancellationTokenSource? _annulation;

    /// <summary>Ligne d'entrée dont le produit est résolu par le dépôt puis
    /// reporté sur ProduitId.</summary>
    public static readonly DependencyProperty LigneEntreeIdProperty =
        DependencyProperty.Register(nameof(LigneEntreeId), typeof(int), typeof(EquivalentsHoverCard),
            new PropertyMetadata(0, OnLigneEntreeIdChanged));

    /// <summary>
    /// Only successful resolutions are stored here, so a line that failed to resolve is asked again
    /// on every change.
    /// </summary>
    private static readonly ConcurrentDictionary<int, Guid> _produitDuLot = new();

    /// <summary>Code CNAS résolu en produit puis reporté sur ProduitId ; les
    /// codes sont comparés sans tenir compte de la casse.</summary>
    public static readonly DependencyProperty CodeCnasProperty =
        DependencyProperty.Register(nameof(CodeCnas), typeof(string), typeof(EquivalentsHoverCard),
            new PropertyMetadata(null, OnCodeCnasChanged));

    /// <summary>
    /// Keys are the trimmed code. "abc" and "ABC" share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Guid> _produitDuCodeCnas =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Écran appelant, transmis au filtre des bulles de survol.</summary>
    public static readonly DependencyProperty EcranProperty =
        DependencyProperty.Register(nameof(Ecran), typeof(string), typeof(EquivalentsHoverCard),
            new PropertyMetadata(null));

    /// <summary>Affiche l'encadré des grands consommateurs, chargé après un
    /// délai de 300 ms.</summary>
    public static readonly DependencyProperty AvecGrandsConsommateursProperty =
        DependencyProperty.Register(nameof(AvecGrandsConsommateurs), typeof(bool), typeof(EquivalentsHoverCard),
            new PropertyMetadata(false));

    private const int TailleMaxCacheConsommateurs = 500;

    /// <summary>
    /// Resolution errors are swallowed. Callers treat a null repository as "nothing to show", not
    /// as an error.
    /// </summary>
    private static CommandeRepository? Repository
    {
        get
        {
            if (_repository is not null)
                return _repository;
            try { _repository = Prism.Ioc.ContainerLocator.Container?.Resolve<CommandeRepository>(); }
            catch { }
            return _repository;
        }
    }

    public EquivalentsHoverCard()
    {
        InitializeComponent();
        // Cancels pending loads when the card leaves the tree, so a late result is never applied
        // to a detached card.
        Unloaded += (_, _) => Annuler();
    }

    public Guid ProduitId
    {
        get => (Guid)GetValue(ProduitIdProperty);
        set => SetValue(ProduitIdProperty, value);
    }

    private static void OnProduitIdChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((EquivalentsHoverCard)d).Charger();

    public int LigneEntreeId
    {
        get => (int)GetValue(LigneEntreeIdProperty);
        set => SetValue(LigneEntreeIdProperty, value);
    }

    public string? CodeCnas
    {
        get => (string?)GetValue(CodeCnasProperty);
        set => SetValue(CodeCnasProperty, value);
    }

    public string? Ecran
    {
        get => (string?)GetValue(EcranProperty);
        set => SetValue(EcranProperty, value);
    }

    public bool AvecGrandsConsommateurs
    {
        get => (bool)GetValue(AvecGrandsConsommateursProperty);
        set => SetValue(AvecGrandsConsommateursProperty, value);
    }

    /// <summary>Les résolutions réussies sont mises en cache ; le résultat est
    /// écarté si la ligne portée par l'hôte a changé pendant l'appel.</summary>
    private static async void OnLigneEntreeIdChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var carte = (EquivalentsHoverCard)d;
        var ligneId = (int)e.NewValue;
        var produitId = Guid.Empty;
        if (ligneId > 0 && !_produitDuLot.TryGetValue(ligneId, out produitId))
        {
            try { produitId = await (Repository?.GetProduitIdDeLigneEntreeAsync(ligneId) ?? Task.FromResult(Guid.Empty)); }
            catch { produitId = Guid.Empty; }
            if (produitId != Guid.Empty)
                _produitDuLot[ligneId] = produitId;
        }
        // Checks against the live property, not the captured value. If the host moved from line 7
        // to line 9 during the await, the answer for 7 is dropped.
        if (carte.LigneEntreeId != ligneId) return;
        // SetCurrentValue plutôt que SetValue : un binding éventuel de l'hôte
        // sur ProduitId reste en place.
        carte.SetCurrentValue(ProduitIdProperty, produitId);
    }

    /// <summary>Les résolutions réussies sont mises en cache ; le résultat est
    /// écarté si le code porté par l'hôte a changé pendant l'appel.</summary>
    private static async void OnCodeCnasChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var carte = (EquivalentsHoverCard)d;
        var code = (e.NewValue as string)?.Trim();
        var produitId = Guid.Empty;
        if (!string.IsNullOrEmpty(code) && !_produitDuCodeCnas.TryGetValue(code, out produitId))
        {
            try { produitId = await (Repository?.GetProduitIdDeCodeCnasAsync(code) ?? Task.FromResult(Guid.Empty)); }
            catch { produitId = Guid.Empty; }
            if (produitId != Guid.Empty)
                _produitDuCodeCnas[code] = produitId;
        }
        // Compared the same way the cache keys are (trimmed, case-insensitive), so " abc" and
        // "ABC" count as the same code.
        if (!string.Equals(carte.CodeCnas?.Trim(), code, StringComparison.OrdinalIgnoreCase)) return;
        carte.SetCurrentValue(ProduitIdProperty, produitId);
    }

    /// <summary>
    /// Each call supersedes the previous one. The old token is cancelled first, and only the newest
    /// `cts` may write to the card.
    /// </summary>
    private async void Charger()
    {
        Annuler();
        var produitId = ProduitId;
        ViderConsommateurs();
        if (produitId == Guid.Empty
            || !BullesSurvol.Courant.EstActif(Ecran, PanneauBulle.Equivalents))
        {
            Vider();
            return;
        }
        var cts = new CancellationTokenSource();
        _annulation = cts;
        // Les consommateurs se chargent à part : ils ne retardent ni ne
        // masquent la fiche équivalents.
        if (AvecGrandsConsommateurs)
            ChargerConsommateurs(produitId, cts);
        LigneCommandeSet? set;
        try { set = await ObtenirAsync(produitId, cts.Token); }
        catch { set = null; }
        // The second test catches a newer Charger() that installed its own `cts` while this one
        // was awaiting.
        if (cts.IsCancellationRequested || !ReferenceEquals(_annulation, cts))
            return;
        // A sheet with no DCI label and no equivalents counts as empty and hides the card.
        if (set is null || (string.IsNullOrEmpty(set.DciLabel) && !set.HasEquivalents))
        {
            Vider();
            return;
        }
        Racine.DataContext = set;
        Racine.Visibility = Visibility.Visible;
    }

    /// <summary>Délai de 300 ms annulé avec le `cts` actif (comme dans
    /// Charger()) : les passages rapides entre lignes n'interrogent pas le
    /// dépôt.</summary>
    private async void ChargerConsommateurs(Guid produitId, CancellationTokenSource cts)
    {
        List<GrandConsommateurEntry>? lignes;
        try
        {
            if (!TryCacheConsommateurs(produitId, out lignes))
            {
                // A cache hit skips the delay, so cached consumers appear at once.
                await Task.Delay(DelaiConsommateurs, cts.Token);
                if (Repository is not { } repo)
                    return;
                lignes = await repo.GetGrandsConsommateursProduitAsync(produitId, cts.Token);
                // Borne la taille du cache sur une session longue.
                if (_cacheConsommateurs.Count >= TailleMaxCacheConsommateurs)
                    _cacheConsommateurs.Clear();
                _cacheConsommateurs[produitId] = (DateTime.UtcNow, lignes);
            }
        }
        catch { return; }
        if (cts.IsCancellationRequested || !ReferenceEquals(_annulation, cts))
            return;
        if (lignes is null || lignes.Count == 0)
        {
            ViderConsommateurs();
            return;
        }
        BlocConsommateurs.DataContext = lignes;
        BlocConsommateurs.Visibility = Visibility.Visible;
    }

    private static bool TryCacheConsommateurs(Guid produitId, out List<GrandConsommateurEntry> lignes)
    {
        if (_cacheConsommateurs.TryGetValue(produitId, out var entry)
            && DateTime.UtcNow - entry.At < DureeCacheConsommateurs)
        {
            lignes = entry.Lignes;
            return true;
        }
        lignes = null!;
        return false;
    }

    private void ViderConsommateurs()
    {
        // Hidden rather than Collapsed keeps the block's space, so the card does not resize when
        // consumers arrive.
        BlocConsommateurs.Visibility = Visibility.Hidden;
        BlocConsommateurs.DataContext = null;
    }

    private static async Task<LigneCommandeSet?> ObtenirAsync(Guid produitId, CancellationToken ct)
    {
        if (_cache.TryGetValue(produitId, out var entry) && DateTime.UtcNow - entry.At < DureeCache)
            return entry.Set;
        if (Repository is not { } repo)
            return null;
        var set = await repo.GetEquivalentsProduitAsync(produitId, ct);
        // Writes the timestamp after the fetch, so the 30 s run from when the answer arrived.
        _cache[produitId] = (DateTime.UtcNow, set);
        return set;
    }

    private void Vider()
    {
        Racine.Visibility = Visibility.Hidden;
        Racine.DataContext = null;
        // Si la bulle n'est pas active pour cet écran, le ToolTip hôte est
        // fermé aussitôt, en remontant l'arbre logique puis visuel.
        if (!BullesSurvol.Courant.EstActif(Ecran, PanneauBulle.Equivalents))
            FermerToolTipHote();
    }

    private void FermerToolTipHote()
    {
        // The logical parent is tried first, falling back to the visual parent. A ToolTip's
        // content is reached logically, while plain elements may only have a visual parent.
        for (DependencyObject? node = this; node is not null;
             node = LogicalTreeHelper.GetParent(node) ?? (node as System.Windows.Media.Visual is { } v ? System.Windows.Media.VisualTreeHelper.GetParent(v) : null))
        {
            if (node is ToolTip tooltip)
            {
                tooltip.IsOpen = false;
                return;
            }
        }
    }

    /// <summary>
    /// Safe to call repeatedly: the field is cleared before cancelling, so a second call finds
    /// nothing. Cancel errors are ignored, and the source is still disposed.
    /// </summary>
    private void Annuler()
    {
        var cts = _annulation;
        _annulation = null;
        if (cts is null)
            return;
        try { cts.Cancel(); } catch { }
        cts.Dispose();
    }
}
