using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DalvoNo.Core.PhoneCapture;

namespace DalvoNo.Core.VoiceCapture;

/// <summary>
/// Serveur HTTPS local de la capture vocale, sur le modèle de <see cref="PhoneCameraService"/> (même
/// certificat auto-signé) : GET sert au téléphone une page qui enregistre des messages au micro,
/// chaque POST en porte un (WAV PCM 16 bits, que lit <see cref="AudioClip"/>) et lève
/// <see cref="AudioReceived"/>. Une requête sans enregistrement ne lève rien.
/// </summary>
public sealed class VoiceCaptureService : IDisposable
{
    private readonly int _port;
    private readonly string _title;
    private readonly string _instruction;

    private TcpListener? _listener;
    private X509Certificate2? _certificate;
    private CancellationTokenSource _cancellation = new();
    private bool _disposed;

    public event EventHandler<List<byte[]>>? AudioReceived;
    public event EventHandler<string>? StatusChanged;

    public string ServerUrl { get; private set; } = string.Empty;

    public VoiceCaptureService(int port, string title, string instruction)
    {
        _port = port;
        _title = title;
        _instruction = instruction;
    }

    public void Start()
    {
        var localIp = PhoneCameraService.GetLocalIpv4();
        ServerUrl = $"https://{localIp}:{_port}/";
        _certificate ??= PhoneCameraService.LoadCertificate(localIp);

        _cancellation = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.Start();
        _ = AcceptLoopAsync(_cancellation.Token);
        Status($"Serveur démarré sur {ServerUrl}");
    }

    public void Stop()
    {
        _cancellation.Cancel();
        _listener?.Stop();
        Status("Serveur arrêté");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cancellation.Cancel();
        _listener?.Stop();
        _certificate?.Dispose();
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener!.AcceptTcpClientAsync(ct); }
            catch { break; }
            _ = HandleClientAsync(client, ct);
        }
    }

    private async Task HandleClientAsync(TcpClient tcpClient, CancellationToken ct)
    {
        using TcpClient client = tcpClient;
        try
        {
            using SslStream ssl = new(client.GetStream(), leaveInnerStreamOpen: false);
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificate,
                ClientCertificateRequired = false,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, ct);

            byte[]? requestData = await PhoneCameraService.ReadHttpHeadersAsync(ssl, ct);
            if (requestData is null) return;
            string[] lines = Encoding.ASCII.GetString(requestData).Split('\n');
            string method = lines[0].Trim().Split(' ')[0].ToUpperInvariant();
            int contentLength = 0;
            foreach (string line in lines)
                if (line.Trim().StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(line.Trim()["Content-Length:".Length..].Trim(), out contentLength);

            if (method == "GET")
                await SendPageAsync(ssl);
            else if (method == "POST")
                await ReceiveRecordingAsync(ssl, contentLength, ct);
            else
                await PhoneCameraService.SendSimpleResponseAsync(ssl, 405, "no-store", "Method Not Allowed");
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    /// <summary>
    /// Le corps est un enregistrement WAV (« RIFF ») : il est accusé puis transmis tel quel ; tout
    /// autre corps (vide compris) reçoit 204 et ne lève rien.
    /// </summary>
    private async Task ReceiveRecordingAsync(SslStream ssl, int contentLength, CancellationToken ct)
    {
        using var received = new MemoryStream();
        byte[] chunk = new byte[81920];
        int remaining = contentLength;
        while (remaining > 0)
        {
            int read = await ssl.ReadAsync(chunk.AsMemory(0, Math.Min(chunk.Length, remaining)), ct);
            if (read == 0) break;
            received.Write(chunk, 0, read);
            remaining -= read;
        }
        byte[] body = received.ToArray();

        if (body is not [(byte)'R', (byte)'I', (byte)'F', (byte)'F', ..])
        {
            await PhoneCameraService.SendSimpleResponseAsync(ssl, 204, string.Empty, string.Empty);
            return;
        }

        await PhoneCameraService.SendSimpleResponseAsync(ssl, 200, "no-store", "OK");
        Status($"Note reçue : {body.Length / 1024} Ko.");
        AudioReceived?.Invoke(this, new List<byte[]> { body });
    }

    private void Status(string message) => StatusChanged?.Invoke(this, message);

    private async Task SendPageAsync(SslStream ssl)
    {
        byte[] body = Encoding.UTF8.GetBytes(MobileHtml(_title, _instruction));
        string headers = $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n" +
                         $"Content-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
        await ssl.WriteAsync(Encoding.ASCII.GetBytes(headers));
        await ssl.WriteAsync(body);
        await ssl.FlushAsync();
    }

    /// <summary>
    /// Page du téléphone : chaque appui sur le micro enregistre un message (PCM mono 16 bits, mis en
    /// WAV dans la page), réécoutable ou supprimable ; « Envoyer » poste chaque message au PC.
    /// </summary>
    private static string MobileHtml(string title, string instruction) => $$"""
<!doctype html>
<html lang="fr">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1,viewport-fit=cover,user-scalable=no">
<title>{{WebUtility.HtmlEncode(title)}}</title>
<style>
html,body{ margin:0; min-height:100%; background:#0b1020; color:#fff; font-family:ui-sans-serif,system-ui,-apple-system,Segoe UI,sans-serif; }
main{ padding:16px 14px 96px; }
h1{ margin:0 0 6px; font-size:1.15rem; }
.hint{ color:#a8b1c7; line-height:1.35; font-size:.9rem; margin:0 0 12px; }
button{ border:0; border-radius:14px; padding:14px; font-weight:800; font-size:1rem; width:100%; min-height:44px; color:#fff; }
button:disabled{ opacity:.55; }
#rec{ background:#5d4bf3; }
#rec.on{ background:#dc2626; }
#send{ background:#16a34a; margin-top:12px; }
.clip{ display:flex; align-items:center; gap:8px; margin-top:10px; }
.clip audio{ flex:1; }
.clip button{ width:44px; background:#4a1f2b; padding:0; }
#status{ margin-top:10px; color:#a8b1c7; min-height:22px; text-align:center; font-weight:600; }
</style>
</head>
<body>
<main>
  <h1>{{WebUtility.HtmlEncode(title)}}</h1>
  <p class="hint">{{WebUtility.HtmlEncode(instruction)}}</p>
  <button id="rec" type="button">🎤 Enregistrer</button>
  <div id="clips"></div>
  <button id="send" type="button" disabled>📤 Envoyer</button>
  <div id="status"></div>
</main>
<script>
const rec = document.getElementById('rec'), send = document.getElementById('send');
const clips = document.getElementById('clips'), status = document.getElementById('status');
let blobs = [], session = null;

function wav(chunks, rate) {
  const n = chunks.reduce((s, c) => s + c.length, 0);
  const v = new DataView(new ArrayBuffer(44 + n * 2));
  const txt = (o, s) => { for (let i = 0; i < s.length; i++) v.setUint8(o + i, s.charCodeAt(i)); };
  txt(0, 'RIFF'); v.setUint32(4, 36 + n * 2, true); txt(8, 'WAVE'); txt(12, 'fmt ');
  v.setUint32(16, 16, true); v.setUint16(20, 1, true); v.setUint16(22, 1, true);
  v.setUint32(24, rate, true); v.setUint32(28, rate * 2, true); v.setUint16(32, 2, true); v.setUint16(34, 16, true);
  txt(36, 'data'); v.setUint32(40, n * 2, true);
  let o = 44;
  for (const c of chunks) for (const s of c) { const x = Math.max(-1, Math.min(1, s)); v.setInt16(o, x < 0 ? x * 0x8000 : x * 0x7FFF, true); o += 2; }
  return new Blob([v], { type: 'audio/wav' });
}

function render() {
  clips.innerHTML = '';
  blobs.forEach((b, i) => {
    const row = document.createElement('div'); row.className = 'clip';
    const audio = document.createElement('audio'); audio.controls = true; audio.src = URL.createObjectURL(b);
    const del = document.createElement('button'); del.type = 'button'; del.textContent = '🗑';
    del.onclick = () => { blobs.splice(i, 1); render(); };
    row.append(audio, del); clips.appendChild(row);
  });
  send.disabled = blobs.length === 0 || session !== null;
  send.textContent = '📤 Envoyer (' + blobs.length + ')';
}

rec.onclick = async () => {
  if (session) {
    session.proc.disconnect(); session.src.disconnect();
    session.stream.getTracks().forEach(t => t.stop());
    blobs.push(wav(session.chunks, session.ctx.sampleRate));
    session.ctx.close(); session = null;
    rec.classList.remove('on'); rec.textContent = '🎤 Enregistrer';
    render(); return;
  }
  try {
    // The audio context is made before the first await, while the tap still counts as a gesture.
    const ctx = new (window.AudioContext || window.webkitAudioContext)();
    const stream = await navigator.mediaDevices.getUserMedia({ audio: true });
    const src = ctx.createMediaStreamSource(stream);
    const proc = ctx.createScriptProcessor(4096, 1, 1);
    const chunks = [];
    proc.onaudioprocess = e => chunks.push(new Float32Array(e.inputBuffer.getChannelData(0)));
    src.connect(proc); proc.connect(ctx.destination);
    session = { stream, ctx, src, proc, chunks };
    rec.classList.add('on'); rec.textContent = '⏹ Arrêter';
    status.textContent = ''; render();
  } catch (err) { status.textContent = '❌ Micro : ' + (err.message || err); }
};

send.onclick = async () => {
  send.disabled = true; status.textContent = '⬆️ Envoi en cours…';
  try {
    while (blobs.length > 0) {
      const r = await fetch('/', { method: 'POST', body: blobs[0], headers: { 'Content-Type': 'audio/wav' } });
      if (!r.ok) throw new Error('HTTP ' + r.status);
      blobs.shift();
    }
    status.textContent = '✅ Envoyé.';
  } catch (err) { status.textContent = '❌ Erreur : ' + (err.message || err); }
  render();
};
</script>
</body></html>
""";
}
