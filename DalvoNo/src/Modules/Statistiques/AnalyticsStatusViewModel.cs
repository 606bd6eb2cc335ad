using System;
using Prism.Mvvm;
using DalvoNo.Modules.Statistiques.Services;

namespace DalvoNo.Modules.Statistiques;

/// <summary>
/// ViewModel du bandeau d'état du recalcul des statistiques (Deuxième Cerveau).
/// Abonné à l'<see cref="IAnalyticsProgressReporter"/> : visible — et jaune — pendant un recalcul, s'efface sur succès, reste visible (rouge) sur erreur.
/// </summary>
public class AnalyticsStatusViewModel : BindableBase, IDisposable
{
    private readonly IAnalyticsProgressReporter _reporter;
    private bool _hasError;
    private bool _enCours;
    private string _statusText = string.Empty;
    private string _toolTip = string.Empty;

    public AnalyticsStatusViewModel(IAnalyticsProgressReporter reporter)
    {
        _reporter = reporter;
        _reporter.ProgressChanged += OnProgressChanged;
    }

    /// <summary>Vrai après un échec du recalcul — le bandeau passe alors en rouge.</summary>
    public bool HasError
    {
        get => _hasError;
        // EstVisible is computed, so it must be re-announced whenever either source flag really
        // changes. Otherwise the banner's visibility binding never refreshes.
        private set { if (SetProperty(ref _hasError, value)) RaisePropertyChanged(nameof(EstVisible)); }
    }

    /// <summary>Vrai pendant un recalcul des statistiques — le bandeau passe alors en jaune.</summary>
    public bool EnCours
    {
        get => _enCours;
        private set { if (SetProperty(ref _enCours, value)) RaisePropertyChanged(nameof(EstVisible)); }
    }

    /// <summary>Le bandeau est affiché en erreur ou pendant un recalcul (jaune) ; invisible sinon.</summary>
    public bool EstVisible => HasError || EnCours;

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>Explication complète, affichée au survol du bandeau.</summary>
    public string ToolTip
    {
        get => _toolTip;
        private set => SetProperty(ref _toolTip, value);
    }

    /// <summary>
    /// The reporter may raise this from any thread. Apply must only run on the UI thread.
    /// </summary>
    private void OnProgressChanged(object? sender, AnalyticsProgressEventArgs e)
    {
        // Les événements arrivent depuis le thread du BackgroundService : basculer sur le
        // thread UI avant de toucher aux propriétés bindées.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF application (null dispatcher) or when already on the UI thread, the update
        // is applied synchronously. BeginInvoke queues it, keeping arrival order.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => Apply(e));
            return;
        }

        Apply(e);
    }

    private void Apply(AnalyticsProgressEventArgs e)
    {
        if (e.HasError)
        {
            // An error always wins: the running flag is dropped so the banner turns red rather
            // than yellow, whatever phase came with it.
            EnCours = false;
            HasError = true;
            StatusText = "Statistiques : erreur";
            ToolTip = string.IsNullOrWhiteSpace(e.ErrorMessage)
                ? "Le recalcul des statistiques a échoué — les écrans peuvent afficher des chiffres périmés."
                : $"Le recalcul des statistiques a échoué — les écrans peuvent afficher des chiffres périmés.\n\n{e.ErrorMessage}";
            return;
        }

        if (e.Phase == AnalyticsPhase.FullPass)
        {
            HasError = false;
            EnCours = true;
            // A count of 0 shows the text without a number rather than "(0)".
            StatusText = e.Processed > 0 ? $"Statistiques : recalcul complet ({e.Processed})…" : "Statistiques : recalcul complet…";
            ToolTip = "Les statistiques sont reconstruites à partir des ventes et des entrées. Les écrans restent consultables ; leurs chiffres se mettent à jour pendant l'opération.";
            return;
        }

        // During a full pass, only FullPassDone ends the yellow state. Other phases are ignored so
        // the banner does not flicker off mid-pass.
        if (EnCours && e.Phase != AnalyticsPhase.FullPassDone)
        {
            // Le recalcul complet tourne toujours : le bandeau reste affiché.
            return;
        }

        // Any non-error event outside a full pass also clears a previous error. A red banner
        // therefore disappears on the next successful report.
        EnCours = false;
        HasError = false;
        StatusText = string.Empty;
        ToolTip = string.Empty;
    }

    /// <summary>
    /// Detaching is required because the reporter is shared and outlives this view model. Its
    /// subscription would otherwise keep this instance alive and updated.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
        _reporter.ProgressChanged -= OnProgressChanged;
    }
}
