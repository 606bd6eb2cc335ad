/*
 * Runs a small HTTPS server on the local network that gives a phone a capture page and takes back
 * the photo it uploads. Start finds the machine's LAN IPv4 address, loads or creates a self-signed
 * certificate, and starts a TCP listener. Its accept loop passes each connection to
 * HandleClientAsync, which wraps it in TLS and reads the headers up to the blank line. A GET then
 * returns the generated HTML page, while a POST reads the body and raises StatusChanged,
 * ImagesReceived and PhotoReceived in that order. Every response ends with Connection: close, so
 * each connection carries one request, and Start must run before the first handshake because it
 * sets the certificate.
 */
using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace DalvoNo.Core.PhoneCapture;

public sealed class PhoneCameraService : IDisposable
{
    /// <summary>
    /// The file sits beside the executable and is reused whenever it exists, so the IP address
    /// written into its subject alternative names is the one from the run that created it.
    /// </summary>
    private static readonly string CertPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zpos_phone_ssl.pfx");
    /// <summary>
    /// The same value both encrypts the exported PFX and opens it again in LoadCertificate, so the
    /// two calls stay consistent only while they share this constant.
    /// </summary>
    private const string CertPassword = "<certificate-password>";

    /// <summary>
    /// Bound on every interface by Start and also written into ServerUrl.
    /// </summary>
    private readonly int _port;

    /// <summary>
    /// These page settings are stored unchanged and passed to MobileHtml again on every GET.
    /// </summary>
    private readonly string _pageTitle;
    private readonly string _pageInstructions;
    /// <summary>
    /// If either the width or the height is zero or negative, the page runs in free mode without a
    /// guide frame.
    /// </summary>
    private readonly int _guideAspectWidth;
    private readonly int _guideAspectHeight;
    /// <summary>
    /// When true, the page shows a quantity picker and its upload sends the chosen count in
    /// X-Image-Count.
    /// </summary>
    private readonly bool _askQuantity;

    /// <summary>
    /// Stays null until Start, which is why Stop and Dispose reach it through the null-conditional
    /// operator.
    /// </summary>
    private TcpListener? _listener;
    private X509Certificate2? _certificate;
    /// <summary>
    /// Start replaces this with a fresh source on each call, so the service can be started again
    /// after Stop. The initial instance lets Stop or Dispose cancel even if Start never ran.
    /// </summary>
    private CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Makes Dispose do its cleanup only once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Raised once per POST with a list that always holds a single item, the raw request body.
    /// </summary>
    public event EventHandler<List<byte[]>>? ImagesReceived;
    /// <summary>
    /// Raised right after ImagesReceived for the same body, with the quantity from X-Image-Count,
    /// or null when that header was absent or not a positive integer.
    /// </summary>
    public event EventHandler<CapturedPhoto>? PhotoReceived;
    public event EventHandler<string>? StatusChanged;

    public string ServerUrl { get; private set; } = string.Empty;
    public string LocalIp { get; private set; } = string.Empty;

    /// <summary>
    /// The defaults give port 8090, no guide frame and no quantity picker.
    /// </summary>
    public PhoneCameraService(
        int port = 8090,
        string pageTitle = "Capture Photo",
        string pageInstructions = "Vérifiez vos photos, puis envoyez-les au PC.",
        int guideAspectWidth = 0,
        int guideAspectHeight = 0,
        bool askQuantity = false)
    {
        _askQuantity = askQuantity;
        _port = port;
        _pageTitle = pageTitle;
        _pageInstructions = pageInstructions;
        _guideAspectWidth = guideAspectWidth;
        _guideAspectHeight = guideAspectHeight;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Start / Stop
    // ─────────────────────────────────────────────────────────────────────────
    public void Start()
    {
        LocalIp = GetLocalIpv4();
        ServerUrl = $"https://{LocalIp}:{_port}/";

        // The certificate must be ready before the listener starts, because the first handshake
        // reads _certificate.
        _certificate = LoadCertificate(LocalIp);

        _cancellation = new CancellationTokenSource();
        // IPAddress.Any accepts connections on every interface, not only on LocalIp.
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.Start();
        // The accept loop runs in the background and its task is discarded, so Start returns at
        // once.
        _ = AcceptLoopAsync(_cancellation.Token);
        Status($"Serveur démarré sur {ServerUrl}");
    }

    /// <summary>
    /// The workstation's certificate (zpos_phone_ssl.pfx), created self-signed on first use; the voice
    /// capture (VoiceCaptureService) serves its page with the same one.
    /// </summary>
    internal static X509Certificate2 LoadCertificate(string localIp)
    {
        // An existing file always takes priority. The flags keep its private key in the user key
        // store, persisted and exportable.
        if (File.Exists(CertPath))
        {
            return new X509Certificate2(CertPath, CertPassword,
                X509KeyStorageFlags.UserKeySet |
                X509KeyStorageFlags.Exportable |
                X509KeyStorageFlags.PersistKeySet);
        }
        // A new certificate is created for localIp, and its PFX is saved so later calls take the
        // branch above.
        var certificate = CreateSelfSignedCertificateWithSan(localIp);
        byte[] pfxData = certificate.Export(X509ContentType.Pfx, CertPassword);
        File.WriteAllBytes(CertPath, pfxData);
        return certificate;
    }

    /// <summary>
    /// Cancelling the token ends a pending AcceptTcpClientAsync, which stops the accept loop.
    /// Connections already being served see the same token cancelled. Unlike Dispose, Stop leaves
    /// the certificate alive.
    /// </summary>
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
        // Only Dispose releases the certificate.
        _certificate?.Dispose();
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Accept loop
    // ─────────────────────────────────────────────────────────────────────────
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        // The loop also exits through the catch below. That happens on cancellation and on any
        // accept failure, such as the listener being stopped, after which no new connection is
        // accepted until Start runs again.
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener!.AcceptTcpClientAsync(ct);
            }
            catch { break; }
            // Each client is served concurrently without being awaited. All of its failures are
            // caught inside HandleClientAsync, so the discarded task never carries an exception.
            _ = HandleClientAsync(client, ct);
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Gestion du client TCP/TLS
    // ─────────────────────────────────────────────────────────────────────────
    private async Task HandleClientAsync(TcpClient tcpClient, CancellationToken ct)
    {
        using TcpClient client = tcpClient;
        // Timeouts are in milliseconds: 8 seconds for receiving and 30 seconds for sending.
        client.ReceiveTimeout = 8000;
        client.SendTimeout = 30000;

        // Every exception is caught below and only ends this connection. That includes handshake
        // failures, disconnects and exceptions thrown by event handlers called from
        // ReadAndDispatchPostAsync.
        try
        {
            using SslStream ssl = new(client.GetStream(), leaveInnerStreamOpen: false);

            // The server presents its own certificate, asks for no client certificate, allows only
            // TLS 1.2 and 1.3, and skips revocation checks.
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificate,
                ClientCertificateRequired = false,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, ct);

            // The result is null only when the peer closed the connection before sending a single
            // byte.
            byte[]? requestData = await ReadHttpHeadersAsync(ssl, ct);
            if (requestData is null) return;

            // Only the request line's method is used and the path is ignored, so a GET to any path
            // returns the page. For example, "POST / HTTP/1.1" gives the method POST.
            string requestLine = System.Text.Encoding.ASCII.GetString(requestData)
                                     .Split('\n')[0].Trim();
            // An empty or malformed request line produces a method that matches neither branch
            // below, and the client receives a 405.
            string method = requestLine.Split(' ')[0].ToUpperInvariant();

            // ── Lire Content-Length ───────────────────────────────────────────
            int contentLength = 0;
            // This stays null unless the header parses as a positive integer. "X-Image-Count: 3"
            // gives 3, while "0" or "abc" leaves it null.
            int? quantity = null;
            foreach (string line in System.Text.Encoding.ASCII.GetString(requestData).Split('\n'))
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    string val = trimmed["Content-Length:".Length..].Trim();
                    // TryParse sets contentLength to 0 when parsing fails. If there are several
                    // Content-Length lines, the last one wins, even when it fails to parse.
                    int.TryParse(val, out contentLength);
                }
                // Quantité envoyée par le téléphone
                if (trimmed.StartsWith("X-Image-Count:", StringComparison.OrdinalIgnoreCase))
                {
                    string val = trimmed["X-Image-Count:".Length..].Trim();
                    if (int.TryParse(val, out int cnt) && cnt > 0)
                        quantity = cnt;
                }
            }

            if (method == "GET")
            {
                await SendMobilePageAsync(ssl);
            }
            else if (method == "POST")
            {
                // A POST with no Content-Length, or a length of zero, gets a 204 and raises no
                // events.
                if (contentLength > 0)
                    await ReadAndDispatchPostAsync(ssl, contentLength, quantity, ct);
                else
                    await SendSimpleResponseAsync(ssl, 204, string.Empty, string.Empty);
            }
            else
            {
                // Any other method, such as HEAD or OPTIONS, is answered with 405.
                await SendSimpleResponseAsync(ssl, 405, "no-store", "Method Not Allowed");
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Lire les en-têtes HTTP jusqu'à CRLFCRLF
    // ─────────────────────────────────────────────────────────────────────────
    internal static async Task<byte[]?> ReadHttpHeadersAsync(
        SslStream ssl, CancellationToken ct)
    {
        // Reading one byte at a time means nothing past the blank line is consumed. The POST body
        // therefore starts exactly at the next read in ReadAndDispatchPostAsync.
        var buf = new List<byte>(2048);
        var one = new byte[1];

        while (true)
        {
            int read = await ssl.ReadAsync(one, ct);
            if (read == 0) break;
            buf.Add(one[0]);

            // Détecter \r\n\r\n
            if (buf.Count >= 4)
            {
                int n = buf.Count;
                // Only the last four bytes are checked after each byte is added, so the header
                // block is returned the moment its terminator is complete, with the terminator
                // included.
                if (buf[n-4]==13 && buf[n-3]==10 && buf[n-2]==13 && buf[n-1]==10)
                    return buf.ToArray();
            }
            // Without a terminator, reading stops once 16385 bytes have arrived, and the caller
            // parses that partial block as it is.
            if (buf.Count > 16384) return buf.ToArray();
        }
        // At end of stream, whatever was read is returned, or null if nothing was.
        return buf.Count > 0 ? buf.ToArray() : null;
    }

    /// <summary>
    /// Codes outside this list fall back to the text "OK".
    /// </summary>
    private static string GetStatusText(int statusCode) => statusCode switch
    {
        200 => "OK",
        204 => "No Content",
        405 => "Method Not Allowed",
        500 => "Internal Server Error",
        _ => "OK"
    };

    // ─────────────────────────────────────────────────────────────────────────
    // Lire le body POST
    // ─────────────────────────────────────────────────────────────────────────
    private async Task ReadAndDispatchPostAsync(
        SslStream ssl, int contentLength, int? quantity, CancellationToken ct)
    {
        // The body is read in chunks of at most 81920 bytes until contentLength bytes have
        // arrived. For 200000 bytes that means reads of up to 81920, 81920 and 36160. If the peer
        // closes early, the loop ends and the shorter body is still dispatched.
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

        // The 200 reply goes out before any event is raised, so the phone's upload completes no
        // matter what the handlers then do. An exception from a handler only ends this connection.
        await SendSimpleResponseAsync(ssl, 200, "no-store", "OK");

        // This uses integer division, so a 1500-byte body reports 1 Ko and anything under 1024
        // bytes reports 0.
        Status($"Image reçue : {body.Length / 1024} Ko.");

        var list = new List<byte[]> { body };
        ImagesReceived?.Invoke(this, list);

        // Receives the same body array that was placed in the list above.
        PhotoReceived?.Invoke(this, new CapturedPhoto(body, quantity));
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Certificat
    // ─────────────────────────────────────────────────────────────────────────
    private static X509Certificate2 CreateSelfSignedCertificateWithSan(string ip)
    {
        using RSA rsa = RSA.Create(2048);
        // Uses a fixed subject name, a 2048-bit RSA key, and SHA-256 signatures with PKCS#1
        // padding.
        CertificateRequest req = new(
            "CN=DalvoNo-ZPOS",
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // Marks the certificate as an end-entity rather than a CA. The key usage extension that
        // follows is marked critical.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        // Adds a non-critical enhanced key usage extension containing a single purpose OID.
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

        // The subject alternative names list the LAN address, the loopback address and localhost,
        // so the certificate matches whichever of these a browser uses.
        SubjectAlternativeNameBuilder san = new();
        san.AddIpAddress(IPAddress.Parse(ip));
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build(critical: false));

        using X509Certificate2 cert = req.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddMinutes(-5),
            DateTimeOffset.UtcNow.AddYears(5));

        // The certificate is valid from five minutes ago for five years. Exporting to PFX and
        // loading it back yields an instance whose key carries the given storage flags, while the
        // certificate made directly from the request is disposed.
        byte[] pfx = cert.Export(X509ContentType.Pfx);
        return new X509Certificate2(pfx, (string?)null,
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable |
            X509KeyStorageFlags.PersistKeySet);
    }

    private void Status(string message) => StatusChanged?.Invoke(this, message);

    internal static string GetLocalIpv4()
    {
        using Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
        try
        {
            socket.Connect("8.8.8.8", 65530);
            return ((IPEndPoint)socket.LocalEndPoint!).Address.ToString();
        }
        catch { return "0.0.0.0"; }
    }

    private async Task SendMobilePageAsync(SslStream ssl)
    {
        // The page is rebuilt on every GET. It is encoded before the headers are written so that
        // Content-Length counts UTF-8 bytes rather than characters, where "é" counts as two.
        byte[] body = System.Text.Encoding.UTF8.GetBytes(
            PhoneCameraService.MobileHtml(_pageTitle, _pageInstructions, _guideAspectWidth, _guideAspectHeight, _askQuantity));
        string headers = $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n" +
                         $"Content-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
        // ASCII is enough for the headers, because they contain only ASCII text.
        await ssl.WriteAsync(System.Text.Encoding.ASCII.GetBytes(headers));
        await ssl.WriteAsync(body);
        await ssl.FlushAsync();
    }

    /// <summary>
    /// A non-empty detail becomes a Cache-Control value, and an empty one leaves that header out.
    /// For example, (204, "", "") writes the status line, Content-Type and "Content-Length: 0" with
    /// no body.
    /// </summary>
    internal static async Task SendSimpleResponseAsync(
        SslStream ssl, int statusCode, string detail, string message)
    {
        byte[] body = System.Text.Encoding.UTF8.GetBytes(message);
        string statusLine = $"HTTP/1.1 {statusCode} {GetStatusText(statusCode)}\r\n";
        string detailLine = detail.Length > 0 ? "Cache-Control: " + detail + "\r\n" : "";
        string response = statusLine + detailLine +
                          $"Content-Type: text/plain; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
        await ssl.WriteAsync(System.Text.Encoding.ASCII.GetBytes(response));
        if (body.Length > 0)
            await ssl.WriteAsync(body);
        await ssl.FlushAsync();
    }

    /// <summary>
    /// Builds the whole capture page as one string. Its script uploads with a POST to "/" that
    /// carries the raw JPEG as the body and adds X-Image-Count only when the quantity picker
    /// exists. HandleClientAsync and ReadAndDispatchPostAsync rely on exactly that request shape.
    /// </summary>
    public static string MobileHtml(string title, string instructions, int guideAspectWidth = 0, int guideAspectHeight = 0, bool askQuantity = false)
    {
        string quantityMarkup = askQuantity ? """
  <div class="qty-row">
    <button class="qty-btn" id="qtyMinus" type="button">−</button>
    <span class="qty-label">Articles :</span>
    <span class="qty-val" id="qtyVal">1</span>
    <button class="qty-btn" id="qtyPlus" type="button">+</button>
  </div>
""" : string.Empty;
        // For example, (0, 0) gives free mode with a two-column thumbnail grid, while (4, 3) gives
        // guide mode with a single column and a green frame drawn over a white mask.
        bool freeMode = guideAspectWidth <= 0 || guideAspectHeight <= 0;
        string layoutClass = freeMode ? "free" : "guide";
        string guideMarkup = freeMode ? string.Empty : """
<div id="idGuide">
  <div class="frame"></div>
</div>
""";
        // In free mode the CSS aspect becomes 1/1, so thumbnails are square. Otherwise the guide
        // frame and the thumbnails share the requested ratio.
        int aw = freeMode ? 1 : guideAspectWidth;
        int ah = freeMode ? 1 : guideAspectHeight;

        // With $$ interpolation, only {{ }} are holes and single braces stay literal CSS or
        // JavaScript. The script keeps at most one photo. Scanner takes a rear-camera frame
        // through getUserMedia and falls back to the file input when that fails. A picked file is
        // scaled onto a 1280×820 canvas, and a portrait picture is first turned a quarter turn. A
        // 3000×4000 picture gets scale min(820/3000, 1280/4000) ≈ 0.273 and fills about 1093×820,
        // centred. The quantity picker stays between 1 and 99.
        return $$"""
<!doctype html>
<html lang="fr">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1,viewport-fit=cover,user-scalable=no">
<meta name="mobile-web-app-capable" content="yes">
<title>{{title}}</title>
<style>
:root{ --guide-aspect:{{aw}}/{{ah}}; }
html,body{ margin:0; min-height:100%; background:#0b1020; color:#fff; font-family:ui-sans-serif,system-ui,-apple-system,Segoe UI,sans-serif; }
body{ overflow-x:hidden; }
main{ padding:16px 14px 96px; }
h1{ margin:0 0 6px; font-size:1.15rem; }
.hint{ color:#a8b1c7; line-height:1.35; font-size:.9rem; margin:0 0 12px; }
label.btn, button{ border:0; border-radius:14px; padding:14px 14px; font-weight:800; font-size:1rem; width:100%; display:flex; align-items:center; justify-content:center; min-height:44px; }
label.btn{ background:#5d4bf3; color:#fff; cursor:pointer; margin-bottom:12px; }
button:disabled{ opacity:.55; cursor:not-allowed; }
button.ghost{ background:#262e49; color:#fff; margin-top:8px; }
button.danger{ background:#4a1f2b; color:#fecaca; margin-top:8px; }
button.sendbtn{ background:#16a34a; color:#fff; margin-top:0; font-size:1.05rem; }
#status{ margin-top:10px; color:#a8b1c7; min-height:22px; text-align:center; font-weight:600; line-height:1.4; }
.thumbs{ display:grid; gap:10px; margin-top:10px; }
.thumbs.free{ grid-template-columns:1fr 1fr; }
.thumbs.guide{ grid-template-columns:1fr; }
.thumbcard{ position:relative; overflow:hidden; border:1px solid rgba(255,255,255,.08); border-radius:12px; aspect-ratio:var(--guide-aspect); background:#06080f; }
.thumbcard img{ display:block; width:100%; height:100%; object-fit:cover; }
.delete{ position:absolute; top:6px; right:6px; width:32px; height:32px; border-radius:50%; border:0; background:rgba(0,0,0,.72); color:#fff; font-size:1rem; padding:0; display:flex; align-items:center; justify-content:center; min-height:0; }
.badge{ position:absolute; left:6px; bottom:6px; background:rgba(0,0,0,.72); color:#fff; border-radius:999px; padding:3px 9px; font-size:.78rem; font-weight:700; }
/* Guide IDCARD — masque blanc + cadre vert */
#idGuide{
  position:fixed; inset:0; pointer-events:none; display:flex;
  align-items:center; justify-content:center; z-index:20;
}
#idGuide .frame{
  width:86%; aspect-ratio:var(--guide-aspect);
  border:2.5px solid #00ff66; border-radius:12px;
  box-shadow:0 0 0 100vmax rgba(255,255,255,.85);
}
#flash{
  position:fixed; inset:0; background:#fff; pointer-events:none;
  opacity:0; z-index:50; transition:opacity .08s ease;
}
/* Footer fixe en bas */
.footer{
  position:fixed; left:0; right:0; bottom:0; z-index:30;
  background:#fff; padding:10px 12px env(safe-area-inset-bottom,10px) 12px;
  display:flex; justify-content:space-between; align-items:center; gap:8px;
  border-top:1px solid #d7d7d7; box-shadow:0 6px 18px rgba(0,0,0,.35);
}
.footer label.mybtn, .footer button{
  padding:12px 16px; font-size:1rem; border:0; border-radius:20px;
  background:linear-gradient(to bottom,#B9FAF8,#538BE5 80%); color:#fff;
  font-weight:800; width:auto; min-height:44px; cursor:pointer;
}
.footer label.mybtn:disabled{ opacity:.55; cursor:not-allowed; }
.footer label.mybtn{ display:flex; align-items:center; justify-content:center; }
.footer button#send{
  background:linear-gradient(to bottom,#22c55e,#16a34a); flex:1; font-size:1.05rem;
}
.footer button#send:disabled{ opacity:.55; cursor:not-allowed; }
/* Input quantity on mobile */
.qty-row{ display:flex; align-items:center; justify-content:center; gap:8px; margin:0 0 12px; padding:8px 0; }
.qty-label{ color:#e2e8f0; font-size:1rem; font-weight:700; }
.qty-val{ color:#fff; font-size:1.3rem; font-weight:900; min-width:28px; text-align:center; }
.qty-btn{ width:40px; height:40px; border-radius:50%; border:0; background:#3b2f8f; color:#fff; font-size:1.5rem; font-weight:900; padding:0; display:flex; align-items:center; justify-content:center; cursor:pointer; min-height:0; }
</style>
</head>
<body>
<main>
  <h1>{{title}}</h1>
  <p class="hint">{{instructions}}</p>
  <label class="btn" for="cameraInput">📷 Caméra</label>
  <input id="cameraInput" type="file" accept="image/*" capture="environment" style="display:none">
  <div id="thumbs" class="thumbs {{layoutClass}}"></div>
  <div id="status"></div>
</main>
<div id="flash"></div>
{{guideMarkup}}
<div class="footer">
{{quantityMarkup}}
  <button class="mybtn" id="scan" type="button">📷 Scanner</button>
  <button class="sendbtn" id="send" type="button" disabled>📤 1 photos</button>
</div>
<script type="module">
const input = document.getElementById('cameraInput');
const thumbs = document.getElementById('thumbs');
const status = document.getElementById('status');
const send = document.getElementById('send');
let photos = []; // {id, file, dataUrl}

// Taille du canvas de capture (paysage)
const CAPTURE_W = 1280;
const CAPTURE_H = 820;

function setStatus(text) {
  status.textContent = text || '';
}

function render() {
  thumbs.innerHTML = '';
  for (const photo of photos) {
    const card = document.createElement('div');
    card.className = 'thumbcard';
    const img = document.createElement('img');
    img.src = photo.dataUrl;
    const remove = document.createElement('button');
    remove.type = 'button';
    remove.className = 'delete';
    remove.textContent = '🗑';
    remove.onclick = () => {
      photos = photos.filter(x => x.id !== photo.id);
      render();
      send.textContent = '📤 ' + photos.length + ' photos';
      send.disabled = photos.length === 0;
    };
    const badge = document.createElement('div');
    badge.className = 'badge';
    badge.textContent = '✅ 1';
    card.append(img, remove, badge);
    thumbs.appendChild(card);
  }
  const n = photos.length;
  send.textContent = '📤 ' + n + (n <= 1 ? ' photo' : ' photos');
  send.disabled = n === 0;
}

// ── Flash blanc ─────────────────────────────────────────────────────────────
const flash = document.getElementById('flash');
function flashScreen() {
  flash.style.opacity = '1';
  setTimeout(() => { flash.style.opacity = '0'; }, 120);
}

async function loadImage(fileOrBlob) {
  const url = URL.createObjectURL(fileOrBlob);
  return await new Promise((resolve, reject) => {
    const image = new Image();
    image.onload = () => resolve({ image, url });
    image.onerror = reject;
    image.src = url;
  });
}

// ── Export paysage ──────────────────────────────────────────────────────────
async function export4by3(image, loaded) {
  const canvas = document.createElement('canvas');
  canvas.width = CAPTURE_W; canvas.height = CAPTURE_H;
  const ctx = canvas.getContext('2d');
  const iw = image.naturalWidth, ih = image.naturalHeight;
  if (ih > iw) {
    const scale = Math.min(CAPTURE_H / iw, CAPTURE_W / ih);
    const w = iw * scale, h = ih * scale;
    ctx.save();
    ctx.translate(CAPTURE_W / 2, CAPTURE_H / 2);
    ctx.rotate(Math.PI / 2);
    ctx.drawImage(image, -w / 2, -h / 2, w, h);
    ctx.restore();
  } else {
    const scale = Math.min(CAPTURE_W / iw, CAPTURE_H / ih);
    const w = iw * scale, h = ih * scale;
    ctx.drawImage(image, (CAPTURE_W - w) / 2, (CAPTURE_H - h) / 2, w, h);
  }
  if (loaded) URL.revokeObjectURL(loaded.url);
  return canvas;
}

function canvasToDataUrl(canvas) {
  return canvas.toDataURL('image/jpeg', 0.92);
}

function id() {
  return crypto.randomUUID ? crypto.randomUUID() : String(Date.now()) + '-' + String(Math.random()).slice(2);
}

// Scanner = toujours une seule photo : vider avant ouvrir
document.getElementById('scan').onclick = () => {
  console.log('[Phone] Scan clicked');
  photos = [];
  render();
  if (navigator.mediaDevices && navigator.mediaDevices.getUserMedia) {
    navigator.mediaDevices.getUserMedia({ video: { facingMode: 'environment' }, audio: false })
      .then(stream => {
        const video = document.createElement('video');
        video.srcObject = stream;
        video.playsInline = true;
        video.autoplay = true;
        video.muted = true;
        video.onloadeddata = () => {
          const dataUrl = canvasFromVideo(video);
          stream.getTracks().forEach(t => t.stop());
          flashScreen();
          photos = [{ id: id(), file: null, dataUrl }];
          render();
        };
      })
      .catch(() => { input.value = ''; input.click(); });
  } else {
    input.value = '';
    input.click();
  }
};

function canvasFromVideo(video) {
  const canvas = document.createElement('canvas');
  const scale = Math.min(CAPTURE_W / video.videoWidth, CAPTURE_H / video.videoHeight);
  const w = video.videoWidth * scale;
  const h = video.videoHeight * scale;
  canvas.width = CAPTURE_W;
  canvas.height = CAPTURE_H;
  const ctx = canvas.getContext('2d');
  ctx.drawImage(video, (CAPTURE_W - w) / 2, (CAPTURE_H - h) / 2, w, h);
  const dataUrl = canvas.toDataURL('image/jpeg', 0.92);
  canvas.width = 0;
  canvas.height = 0;
  return dataUrl;
}

input.onchange = async () => {
  // Scanner = remplace : vider d'abord
  if (photos.length > 0) photos = [];
  flashScreen();
  const file = input.files[0];
  if (!file) return;
  try {
    console.log('[Photo] File received, loading...');
    const loaded = await loadImage(file);
    console.log('[Photo] Loaded:', loaded.image.naturalWidth, '×', loaded.image.naturalHeight);
    const canvas = await export4by3(loaded.image, loaded);
    console.log('[Photo] Export done');
    const dataUrl = canvasToDataUrl(canvas);
    console.log('[Photo] DataUrl size:', Math.round(dataUrl.length * 0.75 / 1024), 'KB');
    photos = [{ id: id(), file, dataUrl }];
    render();
  } catch (err) {
    console.error('Erreur traitement image:', err);
  }
};

// Quantité -/+ (si affichée)
const qtyMinus = document.getElementById('qtyMinus');
const qtyPlus = document.getElementById('qtyPlus');
const qtyVal = document.getElementById('qtyVal');
let qty = 1;

function syncQty() {
  if (qtyVal) qtyVal.textContent = String(qty);
}

if (qtyMinus) qtyMinus.onclick = () => {
  if (qty > 1) { qty--; syncQty(); }
};
if (qtyPlus) qtyPlus.onclick = () => {
  if (qty < 99) { qty++; syncQty(); }
};

send.onclick = async () => {
  if (photos.length === 0) return;
  send.disabled = true;
  setStatus('⬆️ Envoi en cours…');
  try {
    console.log('[Upload] Building blob from dataUrl...');
    const blob = await new Promise(resolve => {
      const byteStr = atob(photos[0].dataUrl.split(',')[1]);
      const ia = new Uint8Array(byteStr.length);
      for (let i = 0; i < byteStr.length; i++) ia[i] = byteStr.charCodeAt(i);
      resolve(new Blob([ia], { type: 'image/jpeg' }));
    });
    console.log('[Upload] Blob size:', blob.size, 'bytes');

    const headers = { 'Content-Type': 'image/jpeg' };
    if (qtyVal) headers['X-Image-Count'] = String(qty);
    const r = await fetch('/', { method: 'POST', body: blob, headers });
    console.log('[Upload] Response status:', r.status, r.statusText);
    if (!r.ok) throw new Error('HTTP ' + r.status + ' ' + r.statusText);
    setStatus('✅ ' + photos.length + ' photo(s) envoyée(s).');
    photos = [];
    render();
    send.textContent = '📤 0 photos';
  } catch (err) {
    console.error('[Upload] Error:', err);
    setStatus('❌ Erreur: ' + (err.message || err));
    send.disabled = false;
  }
};
</script>
</body></html>
""";
    }
}
