using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace DalvoNo.Core.VoiceCapture;

/// <summary>Drop-in MVVM bridge for the WPF client.</summary>
public sealed class VoiceCaptureViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Source of the status, audio and server-info events; the constructor subscribes to it, and
    /// StartAsync reads its URL and QR bytes.
    /// </summary>
    private readonly VoiceCaptureController _controller;
    private readonly ObservableCollection<AudioClip> _liveRecordings = new();
    private string _status = StringTable.GetString31();
    private BitmapImage? _qrCode;
    private string _serverUrl = string.Empty;
    private bool _isBusy;

    public VoiceCaptureViewModel(VoiceCaptureController controller)
    {
        _controller = controller;
        // Controller events may arrive on any thread, so both handlers go through Dispatch to
        // change bound properties on the UI thread.
        _controller.StatusChanged += OnStatusChanged;
        _controller.AudioReceived += OnAudioReceived;
    }

    /// <summary>Public event mirror.</summary>
    public event EventHandler<VoiceCaptureEventArgs>? RecordingsReady;

    /// <summary>
    /// Clips are only appended, in arrival order, so bound lists see each new batch added at the
    /// end.
    /// </summary>
    public ObservableCollection<AudioClip> LiveRecordings => _liveRecordings;
    public string Status { get => _status; private set { _status = value; OnPropertyChanged(); } }
    public BitmapImage? QrCode { get => _qrCode; private set { _qrCode = value; OnPropertyChanged(); } }
    public string ServerUrl { get => _serverUrl; private set { _serverUrl = value; OnPropertyChanged(); } }
    public bool IsBusy { get => _isBusy; private set { _isBusy = value; OnPropertyChanged(); } }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // ServerUrl and QrCodePng are read only after the controller's start has completed.
        await _controller.StartAsync(ct);
        Dispatch(() =>
        {
            ServerUrl = _controller.ServerUrl;
            // An empty PNG leaves QrCode at its previous value, null by default.
            if (_controller.QrCodePng.Length > 0) QrCode = ToBitmap(_controller.QrCodePng);
            Status = $"{StringTable.GetString30()}{_controller.ServerUrl}";
        });
    }

    private void OnAudioReceived(object? sender, VoiceCaptureEventArgs e) => Dispatch(() =>
    {
        // IsBusy is set and cleared within one synchronous dispatched call, so bindings see both
        // changes back to back.
        IsBusy = true;
        Status = $"{StringTable.GetString3()}{e.Recordings.Count}{StringTable.GetString53()}";
        foreach (var mp3 in e.Recordings)
            _liveRecordings.Add(new AudioClip(mp3, _liveRecordings.Count + 1));
        IsBusy = false;
        RecordingsReady?.Invoke(this, e);
    });

    private void OnStatusChanged(object? sender, string s) => Dispatch(() => Status = s);

    private static BitmapImage ToBitmap(byte[] png)
    {
        if (png.Length == 0) return new BitmapImage();

        var bmp = new BitmapImage();
        using var ms = new MemoryStream(png);
        bmp.BeginInit();
        // OnLoad decodes all pixels during EndInit, so the stream can be disposed when the method
        // returns; Freeze makes the bitmap usable from other threads.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    private static void Dispatch(Action action)
    {
        var app = Application.Current;
        // With no running Application, the action is silently dropped.
        if (app is null) return;

        // Invoke blocks the calling thread until the UI thread has run the action.
        if (app.Dispatcher.CheckAccess()) action();
        else app.Dispatcher.Invoke(action);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    /// <summary>
    /// Detaches the AudioReceived handler.
    /// </summary>
    public void Dispose() => _controller.AudioReceived -= OnAudioReceived;
}
