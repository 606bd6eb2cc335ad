/*
 * Binds a capture controller to a WPF view. Starting it fills bindable properties with the server
 * URL, the QR image and a waiting message. Each received batch replaces the displayed bitmaps and
 * is then re-raised as ImagesReady. Every change to bound state goes through Dispatch so it
 * happens on the UI thread, and controller status messages overwrite Status as they arrive.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace DalvoNo.Core.PhoneCapture;

public sealed class CaptureViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly CaptureController _controller;

    public event EventHandler<CaptureEventArgs>? ImagesReady;

    public ObservableCollection<BitmapImage> LiveImages { get; } = new();

    private string _status = "Démarrage…";
    public string Status
    {
        get => _status;
        private set { _status = value; OnPropertyChanged(); }
    }

    private BitmapImage? _qrCode;
    public BitmapImage? QrCode
    {
        get => _qrCode;
        private set { _qrCode = value; OnPropertyChanged(); }
    }

    private string _serverUrl = string.Empty;
    public string ServerUrl
    {
        get => _serverUrl;
        private set { _serverUrl = value; OnPropertyChanged(); }
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set { _isBusy = value; OnPropertyChanged(); }
    }

    public CaptureViewModel(CaptureController controller)
    {
        _controller = controller;
        _controller.StatusChanged  += OnStatusChanged;
        _controller.ImagesReceived += OnImagesReceived;
    }

    /// <summary>
    /// The QR code and final status are applied only after the controller finishes, so the
    /// controller's own scan message is replaced here by the waiting message.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        await _controller.StartAsync(ct);
        Dispatch(() =>
        {
            ServerUrl = _controller.ServerUrl;
            if (_controller.QrCodePng.Length > 0)
            {
                QrCode = BytesToBitmap(_controller.QrCodePng);
            }
            Status = $"En attente du téléphone — {_controller.ServerUrl}";
        });
    }

    /// <summary>
    /// The previous batch's bitmaps are cleared rather than appended to, and ImagesReady fires only
    /// after every image has been decoded into LiveImages.
    /// </summary>
    private void OnImagesReceived(object? sender, CaptureEventArgs e)
    {
        Dispatch(() =>
        {
            IsBusy = true;
            Status = $"{e.Images.Count} photo(s) reçue(s) du téléphone ✓";

            LiveImages.Clear();
            foreach (var img in e.Images)
            {
                LiveImages.Add(BytesToBitmap(img));
            }

            IsBusy = false;
            ImagesReady?.Invoke(this, e);
        });
    }

    /// <summary>
    /// OnLoad decodes the whole stream during EndInit, so the MemoryStream can be disposed on
    /// return. Freeze lets the bitmap be used from other threads. Empty input yields a blank,
    /// unloaded bitmap instead of a decode attempt.
    /// </summary>
    private static BitmapImage BytesToBitmap(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return new BitmapImage();
        }
        using var ms = new MemoryStream(bytes);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption  = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Without a running Application the action is silently dropped. Otherwise it runs inline on
    /// the UI thread, or the caller blocks until the dispatcher has run it.
    /// </summary>
    private static void Dispatch(Action action)
    {
        var dispatcher = Application.Current;
        if (dispatcher is null)
        {
            return;
        }

        if (dispatcher.Dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.Dispatcher.Invoke(action);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void OnStatusChanged(object? sender, string msg) => Dispatch(() => Status = msg);

    public void Dispose()
        => _controller.ImagesReceived -= OnImagesReceived;
}
