
/*
 * Wraps a VoiceCaptureService for UI code by re-raising the service's status messages as its own.
 * When audio arrives, it first raises a status message with the recording count and then raises
 * AudioReceived with a read-only view of the recordings. QrCodePng stays empty until StartAsync
 * has started the service and rendered the server URL as a QR image.
 */
namespace DalvoNo.Core.VoiceCapture;

/// <summary>
/// High-level façade for any desktop / mobile UI.
/// </summary>
public sealed class VoiceCaptureController : IDisposable
{
    private readonly VoiceCaptureService _service;

    public event EventHandler<VoiceCaptureEventArgs>? AudioReceived;
    public event EventHandler<string>? StatusChanged;
    public string ServerUrl => _service.ServerUrl;
    public byte[] QrCodePng { get; private set; } = [];

    public VoiceCaptureController(VoiceCaptureService service)
    {
        _service = service;
        _service.StatusChanged += OnServiceStatus;
        _service.AudioReceived += OnServiceAudio;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // The service is started first so that ServerUrl is available for the QR code and the
        // status message.
        _service.Start();

        // generate QR on background thread
        QrCodePng = await Task.Run(
            () => QrCodeService.GeneratePng(_service.ServerUrl), ct);

        // This status message is raised only after the QR image has been stored, so handlers can
        // read QrCodePng.
        StatusChanged?.Invoke(this, $"{StringTable.GetString32()}{_service.ServerUrl}");
    }

    public void Stop() => _service.Stop();

    private void OnServiceAudio(
        object? sender,
        List<byte[]> recordings)
    {
        StatusChanged?.Invoke(this, $"{StringTable.GetString3()}{recordings.Count}{StringTable.GetString4()}");
        AudioReceived?.Invoke(this, new VoiceCaptureEventArgs(recordings));
    }

    public void Dispose()
    {
        _service.AudioReceived -= OnServiceAudio;
        // Disposing the controller also disposes the wrapped service, so the controller owns the
        // service it was given.
        _service.Dispose();
    }

    private void OnServiceStatus(object? sender, string e) => StatusChanged?.Invoke(this, e);
}

public sealed class VoiceCaptureEventArgs : EventArgs
{
    public IReadOnlyList<byte[]> Recordings { get; }
    /// <summary>
    /// Set to the UTC time when the args object is created.
    /// </summary>
    public DateTime ReceivedAt { get; } = DateTime.UtcNow;

    internal VoiceCaptureEventArgs(List<byte[]> recordings)
    {
        // This wraps the same list without copying it, so later changes to that list show through
        // Recordings.
        Recordings = recordings.AsReadOnly();
    }
}
