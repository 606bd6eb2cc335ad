using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;

namespace DalvoNo.Modules.Fournisseurs.Reclamations;

/// <summary>
/// Carte de survol d'une réception : les réclamations déclarées — annulations,
/// remplacements, écarts — avec l'état des réglages. L'aperçu est interrogé à
/// chaque changement de réception ; une requête en cours est annulée par la suivante.
/// </summary>
public partial class ReclamationHoverCard : UserControl
{
    /// <summary>
    /// Any change of receipt reloads the card through OnEntreeIdChanged.
    /// </summary>
    public static readonly DependencyProperty EntreeIdProperty =
        DependencyProperty.Register(nameof(EntreeId), typeof(int), typeof(ReclamationHoverCard),
            new PropertyMetadata(0, OnEntreeIdChanged));

    /// <summary>Filtre facultatif : ne montre que les réclamations de cette ligne. 0 = aperçu complet.</summary>
    public static readonly DependencyProperty LigneIdProperty =
        DependencyProperty.Register(nameof(LigneId), typeof(int), typeof(ReclamationHoverCard),
            new PropertyMetadata(0, OnEntreeIdChanged));

    /// <summary>
    /// The service is static, so it is resolved once and shared by every card.
    /// </summary>
    private static ReclamationsApercuService _service;
    private CancellationTokenSource _annulation;

    public int EntreeId
    {
        get => (int)GetValue(EntreeIdProperty);
        set => SetValue(EntreeIdProperty, value);
    }

    public int LigneId
    {
        get => (int)GetValue(LigneIdProperty);
        set => SetValue(LigneIdProperty, value);
    }

    private static ReclamationsApercuService Service
    {
        get
        {
            if (_service == null)
            {
                // Any resolve failure leaves the service null, and the card then stays collapsed.
                try { _service = ContainerLocator.Container?.Resolve<ReclamationsApercuService>(); }
                catch { /* conteneur absent (design-time) : carte vide */ }
            }
            return _service;
        }
    }

    public ReclamationHoverCard()
    {
        InitializeComponent();
        // Unloading cancels the pending query, so a late result is not applied to a card that is
        // gone.
        Unloaded += (_, _) => Annuler();
    }

    private static void OnEntreeIdChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((ReclamationHoverCard)d).Charger();

    /// <summary>N'affiche QUE les entrées portant au moins une réclamation — les entrées saines n'ont rien à montrer.</summary>
    private async void Charger()
    {
        // The previous request is cancelled first; only the most recent source is allowed to fill
        // the card.
        Annuler();
        int id = EntreeId;
        if (id <= 0) { Vider(); return; }
        var service = Service;
        if (service == null) { Vider(); return; }

        var cts = new CancellationTokenSource();
        _annulation = cts;
        var apercu = await service.ObtenirAsync(id);
        // A newer call has replaced or cancelled this source, so the result belongs to an older
        // receipt and is dropped.
        if (cts.IsCancellationRequested || !ReferenceEquals(_annulation, cts)) return;

        apercu = Restreindre(apercu);
        if (apercu == null || apercu.EstVide) { Vider(); return; }
        Racine.DataContext = apercu;
        Racine.Visibility = Visibility.Visible;
    }

    private void Vider()
    {
        Racine.Visibility = Visibility.Collapsed;
        Racine.DataContext = null;
    }

    /// <summary>
    /// Restreint l'aperçu aux réclamations de la ligne <see cref="LigneId"/> (hors
    /// réclamations sur facture). Sans réclamation propre à la ligne, l'aperçu
    /// complet est gardé.
    /// </summary>
    private ReclamationApercu Restreindre(ReclamationApercu apercu)
    {
        int ligneId = LigneId;
        // A LigneId of 0 or less means the full overview, with no filter.
        if (apercu == null || ligneId <= 0) return apercu;

        var items = new List<ReclamationApercuItem>();
        foreach (var item in apercu.Items)
            if (!item.EstFacture && item.LigneId == ligneId) items.Add(item);

        // When the line has no claim of its own, the whole receipt is shown rather than an empty
        // card.
        if (items.Count == 0) return apercu;

        return new ReclamationApercu
        {
            EntreeId = apercu.EntreeId,
            Numero = apercu.Numero,
            NomFournisseur = apercu.NomFournisseur,
            DateEntree = apercu.DateEntree,
            Items = items,
            NbEnAttente = items.FindAll(i => !i.Reglee).Count,
            ToutRegle = items.TrueForAll(i => i.Reglee)
        };
    }

    private void Annuler()
    {
        var courant = _annulation;
        // The field is cleared before cancelling, so a Charger call still waiting sees that it is
        // out of date.
        _annulation = null;
        if (courant == null) return;
        // Cancel can throw from registered callbacks; that is ignored so the source is still
        // disposed.
        try { courant.Cancel(); } catch { }
        courant.Dispose();
    }
}
