/*
 * Wraps a phone camera service. Starting it brings up the server and builds a QR code PNG of the
 * server URL. Each photo the service reports is re-raised as a one-image batch together with its
 * quantity. Status messages from the service are forwarded unchanged, with this controller as the
 * sender.
 */
using DalvoNo.Core.VoiceCapture;
using System.Diagnostics.CodeAnalysis;

namespace DalvoNo.Core.PhoneCapture;

/// <summary>
/// Contrôleur de haut niveau : démarre le serveur caméra, génère le QR code
/// et expose l'événement d'images reçues.
/// </summary>
public sealed class CaptureController : IDisposable
{
    private readonly PhoneCameraService _camera;

    public event EventHandler<CaptureEventArgs>? ImagesReceived;
    public event EventHandler<string>? StatusChanged;

    public string ServerUrl => _camera.ServerUrl;

    [SuppressMessage("Performance", "CA1819:Properties should not return arrays", Justification = "QR PNG buffer is managed by this controller and exposed for immediate image rendering.")]
    public byte[] QrCodePng { get; private set; } = Array.Empty<byte>();

    public CaptureController(PhoneCameraService camera)
    {
        _camera = camera;
        _camera.StatusChanged += (_, s) => StatusChanged?.Invoke(this, s);
        _camera.PhotoReceived += OnPhoto;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        _camera.Start();

        // This runs after Start so the QR code encodes the live server URL. The PNG is built on
        // the thread pool, and the token only prevents that work from starting, leaving the camera
        // running.
        var pngBytes = await Task.Run(() => QrCodeService.GeneratePng(_camera.ServerUrl, 20), ct);
        QrCodePng = pngBytes;

        StatusChanged?.Invoke(this, $"Scannez le QR code avec votre téléphone : {_camera.ServerUrl}");
    }

    public void Stop() => _camera.Stop();

    private void OnPhoto(object? sender, CapturedPhoto photo)
    {
        StatusChanged?.Invoke(this, global::App.StringPool.GetString0());
        var handler = ImagesReceived;
        // A single photo becomes a one-element batch, so Images and Quantites line up by index.
        handler?.Invoke(this, new CaptureEventArgs([photo.Image], [photo.Quantite]));
    }

    public void Dispose()
    {
        _camera.PhotoReceived -= OnPhoto;
        _camera.Dispose();
    }
}
