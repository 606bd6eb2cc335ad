/*
 * Shows a short-lived message on the multi-level lot search. ShowToast sets the text, makes it
 * visible and starts a dispatcher timer whose tick hides it again. The timer is created on first
 * use and reused afterwards, so each new call restarts the countdown.
 */
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using System.Windows;
using System.Windows.Threading;

namespace DalvoNo.Modules.Lots;

public abstract class LotSearchViewModelBase : MultiLevelSearchViewModel<ForeignKeyEntity<Guid>, Stock.LigneEntrees.LigneStockDto>
{
    private string _toastMessage;

    public string ToastMessage
    {
        get => _toastMessage;
        private set => SetProperty(ref _toastMessage, value);
    }

    private bool _toastVisible;

    public bool ToastVisible
    {
        get => _toastVisible;
        private set => SetProperty(ref _toastVisible, value);
    }

    private DispatcherTimer? _toastTimer;

    public void ShowToast(string message, double seconds = 3)
    {
        ToastMessage = message;
        ToastVisible = true;

        if (_toastTimer is null)
            _toastTimer = CreateTimer();

        // Stopping before setting Interval restarts the countdown. A 3 s toast shown 2 s after
        // another 3 s toast stays until 5 s, instead of vanishing at 3 s.
        _toastTimer.Stop();
        _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
        _toastTimer.Start();
    }

    private DispatcherTimer CreateTimer()
    {
        // With no WPF application, the current thread's dispatcher is used, so ticks run on the
        // thread that first showed a toast.
        var dispatcher = System.Windows.Application.Current?.Dispatcher
            ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;

        var timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher);
        timer.Tick += (_, _) =>
        {
            // Stopping on the first tick makes the timer one-shot, so ToastVisible is reset only
            // once per toast.
            _toastTimer!.Stop();
            ToastVisible = false;
        };

        return timer;
    }
}
