/*
 * Turns progress events from the stats reporter into three bindable properties for a status
 * indicator: a busy flag, a status text and a tooltip. The constructor subscribes to
 * ProgressChanged, and each event is passed to Apply, which maps the event's error flag and phase
 * to these values. Dispose detaches the handler, because the reporter otherwise keeps this view
 * model referenced.
 */
using System.Windows;
using Prism.Mvvm;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public class CentraleStatusViewModel : BindableBase, IDisposable
{
    private readonly IStatsProgressReporter _reporter;
    private bool _isBusy;
    /// <summary>
    /// Shown until the first progress event arrives.
    /// </summary>
    private string _statusText = "Stats à jour";
    private string _toolTip = "Statistiques de réapprovisionnement";

    public CentraleStatusViewModel(IStatsProgressReporter reporter)
    {
        _reporter = reporter;
        _reporter.ProgressChanged += OnProgressChanged;
    }

    /// <summary>Vrai tant qu'un recalcul est en cours (spinner visible).</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string ToolTip
    {
        get => _toolTip;
        private set => SetProperty(ref _toolTip, value);
    }

    private void OnProgressChanged(object? sender, StatsProgressEventArgs e)
    {
        // ProgressChanged vient d'un thread background ; on marshalle sur le dispatcher.
        var dispatcher = Application.Current?.Dispatcher;
        // Without an application or dispatcher, or when already on the UI thread, Apply runs at
        // once; otherwise it is queued with BeginInvoke and runs later.
        if (dispatcher is not null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(() => Apply(e));
        else
            Apply(e);
    }

    private void Apply(StatsProgressEventArgs e)
    {
        // An error takes precedence over the phase: the spinner stops and the error message is
        // appended to the tooltip.
        if (e.HasError)
        {
            IsBusy = false;
            StatusText = "Stats : erreur";
            ToolTip = "Échec du calcul des statistiques : " + e.ErrorMessage;
            return;
        }

        switch (e.Phase)
        {
            case StatsPhase.Draining:
                IsBusy = true;
                StatusText = $"Stats : calcul ({e.Pending})…";
                ToolTip = $"{e.Pending} produit(s) en attente de recalcul";
                break;

            case StatsPhase.FullPass:
                IsBusy = true;
                // Processed 12 gives "Stats : passe complète (12)…", while 0 drops the count.
                StatusText = e.Processed > 0
                    ? $"Stats : passe complète ({e.Processed})…"
                    : "Stats : passe complète…";
                ToolTip = "Recalcul complet des statistiques de réapprovisionnement";
                break;

            // Any other phase counts as idle and stamps the local time; a positive Pending still
            // reports queued products, e.g. Pending 5 gives "Stats : 5 en attente".
            default:
                IsBusy = false;
                var heure = DateTime.Now.ToString("HH:mm");
                StatusText = e.Pending > 0
                    ? $"Stats : {e.Pending} en attente"
                    : $"Stats à jour • {heure}";
                ToolTip = e.Pending > 0
                    ? $"{e.Pending} produit(s) en attente — dernier calcul à {heure}"
                    : $"Statistiques à jour — dernier calcul à {heure}";
                break;
        }
    }

    /// <summary>
    /// An Apply already queued on the dispatcher can still run after this.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
        _reporter.ProgressChanged -= OnProgressChanged;
    }
}
