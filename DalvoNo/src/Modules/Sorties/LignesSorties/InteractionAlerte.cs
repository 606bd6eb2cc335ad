using Prism.Mvvm;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Modules.Sorties.LignesSorties;

/// <summary>
/// Une interaction médicamenteuse active entre deux produits, exposée en collection
/// bindable pour la bannière d'alertes.
///
/// Le détail (mécanisme, conséquence, conduite à tenir) n'est lu qu'à la demande ;
/// la lecture est mémorisée dans le cache pour la session entière.
/// </summary>
public sealed class InteractionAlerte : BindableBase
{
    public InteractionAlerte(string produitA, string produitB, InteractionPaire paire)
    {
        ProduitA      = produitA;
        ProduitB      = produitB;
        InteractionId = paire.InteractionId;
        Severity      = paire.Severity;

        // Déjà chargé ? Pas de rechargement à l'expansion.
        if (DciInteractionsCache.TryGetDetail(InteractionId, out var detail))
            _detail = detail;
    }

    public string ProduitA { get; }
    public string ProduitB { get; }
    public int InteractionId { get; }
    public InteractionSeverity Severity { get; }
    public string SeveriteLibelle => DciInteractionsCache.Libelle(Severity);

    private InteractionDetail? _detail;
    public InteractionDetail? Detail
    {
        get => _detail;
        private set => SetProperty(ref _detail, value);
    }

    public bool ADesDetails => _detail is not null;

    /// <summary>
    /// Lit le détail depuis le cache s'il n'est pas déjà en mémoire.
    /// Idempotent : un second passage ne relit rien.
    /// </summary>
    public async Task ChargerDetailAsync()
    {
        // Two calls made before the first completes both await the same cached task, so the
        // database is still read once.
        if (_detail is not null) return;
        var charge = await DciInteractionsCache.GetDetailAsync(InteractionId).ConfigureAwait(false);
        if (charge is null) return;

        // La continuation peut tomber sur un thread de pool : l'assignation et
        // les notifications se font sur le thread d'affichage.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a current Application, as outside WPF, the detail is applied on the calling
        // thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
            dispatcher.Invoke(() => AppliquerDetail(charge));
        else
            AppliquerDetail(charge);
    }

    private void AppliquerDetail(InteractionDetail detail)
    {
        Detail = detail;
        // ADesDetails is computed from _detail, so its change has to be raised explicitly.
        RaisePropertyChanged(nameof(ADesDetails));
    }
}
