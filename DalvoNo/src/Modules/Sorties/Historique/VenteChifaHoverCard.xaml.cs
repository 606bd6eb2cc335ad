using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.Sorties.Historique;

/// <summary>
/// Aperçu « à la volée » d'une vente CHIFA, chargé à la demande dès que
/// l'identifiant de la sortie change.
///
/// Un cache borné sur la durée est partagé par toutes les instances du
/// contrôle : un survol répété de la même vente ne ré-interroge pas.
/// </summary>
public partial class VenteChifaHoverCard : UserControl
{
    /// <summary>
    /// Any change of SortieId, including back to 0, triggers a reload; setting the same value again
    /// does not, since WPF skips the callback when the value is unchanged.
    /// </summary>
    public static readonly DependencyProperty SortieIdProperty =
        DependencyProperty.Register(nameof(SortieId), typeof(int), typeof(VenteChifaHoverCard),
            new PropertyMetadata(0, (d, _) => ((VenteChifaHoverCard)d).Charger()));

    /// <summary>
    /// Dépôt des aperçus, partagé par toutes les instances. S'il vaut
    /// <c>null</c>, aucun aperçu n'est affiché.
    /// </summary>
    internal static SortieEvenementsRepository? Depot { get; set; } = new SortieEvenementsRepository();

    public int SortieId
    {
        get => (int)GetValue(SortieIdProperty);
        set => SetValue(SortieIdProperty, value);
    }

    /// <summary>
    /// Retire une vente du cache : le prochain affichage la relira.
    /// </summary>
    public static void Oublier(int sortieId)
    {
        Cache.TryRemove(sortieId, out _);
    }

    /// <summary>
    /// Instant + aperçu, rangés ensemble pour expirer atomiquement. Partagé par
    /// toutes les instances.
    /// </summary>
    private static readonly ConcurrentDictionary<int, (DateTime Recu, ApercuVenteChifa Apercu)> Cache = new();
    /// <summary>
    /// An entry older than one minute is ignored on read but stays in the dictionary until it is
    /// overwritten or removed by Oublier.
    /// </summary>
    private static readonly TimeSpan DureeCache = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Requête en cours, annulée dès qu'une autre vente est demandée : une
    /// réponse lente ne remplace pas l'aperçu de la vente suivante.
    /// </summary>
    private CancellationTokenSource? _annulation;

    public VenteChifaHoverCard()
    {
        InitializeComponent();
        // Au déchargement, toute requête en cours est abandonnée.
        Unloaded += (_, _) => Annuler();
    }

    /// <summary>
    /// Charge l'aperçu de la vente courante.
    /// </summary>
    private async void Charger()
    {
        // The previous request is cancelled first so that its late continuation cannot overwrite
        // the preview of the new sale.
        Annuler();

        var id = SortieId;
        // Zero or a negative id means no sale: the card is hidden and no query is made.
        if (id <= 0)
        {
            Vider();
            return;
        }

        // A hit younger than DureeCache is shown at once; for example, an entry stored at 10:00:00
        // is still used at 10:00:59 and refetched at 10:01:00.
        if (Cache.TryGetValue(id, out var memo) && DateTime.UtcNow - memo.Recu < DureeCache)
        {
            Montrer(memo.Apercu); // instantané, sans requête
            return;
        }

        var cts = new CancellationTokenSource();
        _annulation = cts;
        Chargement.Visibility = Visibility.Visible;
        Racine.Visibility = Visibility.Visible;
        Contenu.Visibility = Visibility.Collapsed;

        ApercuVenteChifa? apercu;

        try
        {
            // The 5 is passed through to the repository unchanged; other failures are turned into
            // null so that the card closes instead of throwing out of an async void method.
            apercu = await Depot.ApercuVenteChifaAsync(id, 5, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            apercu = null;
        }

        // Both checks are needed: a newer Charger call may have replaced _annulation without this
        // token being cancelled yet, and the token may be cancelled after the await has already
        // resumed.
        if (cts.IsCancellationRequested || _annulation != cts)
        {
            return;
        }

        // This call still owns the token, so it clears the slot before disposing the token, which
        // stops Annuler from disposing it a second time.
        _annulation = null;
        cts.Dispose();

        // Une absence (échec) n'est pas mise en cache : un prochain affichage
        // réessaiera.
        if (apercu is not null)
        {
            Cache[id] = (DateTime.UtcNow, apercu);
        }

        Montrer(apercu);
    }

    internal void Montrer(ApercuVenteChifa? apercu)
    {
        if (apercu is null)
        {
            Vider();
            return;
        }

        Contenu.DataContext = apercu;
        Chargement.Visibility = Visibility.Collapsed;
        Contenu.Visibility = Visibility.Visible;
        Racine.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Ouvre la traçabilité d'une ligne de l'aperçu.
    /// </summary>
    private void OuvrirTrace(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement el && el.DataContext is LigneApercuVente ligne)
        {
            Modules.Produits.Trace.TraceService.OuvrirPour(ligne);
        }
    }

    private void Vider()
    {
        Racine.Visibility = Visibility.Collapsed;
        Contenu.DataContext = null;
    }

    /// <summary>
    /// Annule et élimine la requête en cours, le cas échéant — et cède la
    /// possession du slot <b>avant</b> de le faire, de sorte que toute poursuite
    /// retardataire le trouve déjà revenu à <c>null</c> et n'y écrive rien.
    /// </summary>
    private void Annuler()
    {
        // The slot is cleared before Cancel runs, so a continuation woken by the cancellation
        // already sees a different slot and returns.
        var cts = _annulation;
        _annulation = null;

        if (cts is null)
        {
            return;
        }

        try
        {
            cts.Cancel();
        }
        catch
        {
            // Un callback défaillant n'interrompt pas l'annulation.
        }

        cts.Dispose();
    }
}
