/*
 * Serves the current voice notes over plain HTTP to devices on the local network. The first
 * non-empty UpdateNotes starts a TcpListener, creates a random path token, and builds the URL and
 * a QR code for it. Each accepted connection runs on the thread pool: one request is read and
 * checked against the token prefix. The reply is either an HTML page listing the notes or one
 * note's WAV bytes, with support for a single byte range. The note list is replaced as a whole on
 * each update, and every response closes the connection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;
using QRCoder;

namespace DalvoNo.Modules.Sorties.Instances.VoiceNotes;

/// <summary>Serveur HTTP léger (TcpListener) pour écoute WAV sur mobile via QR code.</summary>
public sealed class VoiceNotePlayerService : IDisposable
{
    /// <summary>
    /// This port is fixed. If it is already in use, Start returns quietly and the service stays
    /// stopped.
    /// </summary>
    private const int Port = 8092;

    private TcpListener _listener;
    private System.Threading.CancellationTokenSource _cts;
    private bool _started;
    /// <summary>
    /// The list is only ever replaced, never changed in place, so request threads always see a
    /// complete list. volatile makes each new reference visible to them.
    /// </summary>
    private volatile List<VoiceNoteListItem> _notes = new List<VoiceNoteListItem>();
    private int _instanceId;
    private string _clientName = string.Empty;
    private string _token = string.Empty;
    public string ServerUrl { get; private set; }
    public BitmapImage QrCode { get; private set; }

    public void UpdateNotes(IEnumerable<VoiceNoteListItem> notes)
    {
        _notes = notes.ToList();
        // A failed Start leaves _started false, so each later non-empty update tries again.
        if (!_started && _notes.Count > 0)
        {
            Start();
        }
    }

    public void UpdateContext(int instanceId, string clientName)
    {
        _instanceId = instanceId;
        _clientName = clientName ?? string.Empty;
    }

    private void Start()
    {
        if (_started)
        {
            return;
        }

        try
        {
            _listener = new TcpListener(IPAddress.Any, Port);
            _listener.Start();
        }
        catch
        {
            _listener = null;
            return;
        }

        var ip = GetLocalIp();
        // Sixteen random bytes give a 32-character lowercase hex token. Only paths that begin with
        // it are served, so the notes can only be reached through the URL shown in the QR code.
        _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // The trailing slash matters because the page links its audio with relative URLs, which
        // resolve under this token path.
        ServerUrl = $"http://{ip}:{Port}/{_token}/";
        QrCode = BuildQrBitmap(ServerUrl);
        _cts = new System.Threading.CancellationTokenSource();
        _started = true;
        // The accept loop runs without being awaited. Dispose ends it by cancelling the token and
        // stopping the listener, which makes a pending accept throw.
        _ = AcceptLoopAsync(_cts.Token);
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _listener?.Stop();
        _started = false;
    }

    private async Task AcceptLoopAsync(System.Threading.CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient? client;
            try
            {
                client = await _listener!.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // Any accept failure, cancellation included, ends the loop for good.
                break;
            }

            // Each client runs on its own task, so a long download does not block new connections.
            _ = Task.Run(() => HandleClientAsync(client), System.Threading.CancellationToken.None);
        }
    }

    private async Task HandleClientAsync(TcpClient client)
    {
        client.ReceiveTimeout = 5000;
        client.SendTimeout = 30000;
        try
        {
            using var stream = client.GetStream();
            var requestLine = await ReadLineAsync(stream).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(requestLine))
            {
                return;
            }

            // Lire les headers (on veut Range)
            string? rangeHeader = null;
            string? line;
            // Header lines are read up to the blank line that ends them, and only Range is kept.
            // ReadLineAsync also returns an empty line at end of stream, so a dropped connection
            // ends this loop too.
            do
            {
                line = await ReadLineAsync(stream).ConfigureAwait(false);
                if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                {
                    rangeHeader = line.Substring(6).Trim();
                }
            }
            while (!string.IsNullOrEmpty(line));

            // For "GET /abc/audio/2 HTTP/1.1", parts[1] is "/abc/audio/2". Any query string is cut
            // off before matching.
            var parts = requestLine!.Split(' ');
            var path = parts.Length > 1 ? parts[1] : "/";
            var qIdx = path.IndexOf('?');
            if (qIdx >= 0)
            {
                path = path.Substring(0, qIdx);
            }

            var prefix = "/" + _token;
            if (!path.StartsWith(prefix + "/", StringComparison.Ordinal))
            {
                await Send404Async(stream).ConfigureAwait(false);
                return;
            }

            // With the token "abc", "/abc/audio/2" becomes "/audio/2", which parses to index 2.
            path = path.Substring(prefix.Length);

            if (path == "/" || path == "/index.html")
            {
                await ServeHtmlAsync(stream).ConfigureAwait(false);
            }
            else if (path.StartsWith("/audio/", StringComparison.Ordinal) &&
                     int.TryParse(path.Substring(7), out var idx))
            {
                await ServeWavAsync(stream, idx, rangeHeader).ConfigureAwait(false);
            }
            else
            {
                await Send404Async(stream).ConfigureAwait(false);
            }
        }
        catch
        {
            // Connexion coupée côté client
        }
        finally
        {
            client.Close();
        }
    }

    private async Task ServeHtmlAsync(Stream stream)
    {
        var html = BuildHtml();
        // Content-Length uses the UTF-8 byte count, not the character count, because the page
        // contains accented letters and an emoji.
        var body = Encoding.UTF8.GetBytes(html);
        var header = Encoding.ASCII.GetBytes(
            "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(header).ConfigureAwait(false);
        await stream.WriteAsync(body).ConfigureAwait(false);
    }

    private async Task ServeWavAsync(Stream stream, int idx, string? rangeHeader)
    {
        // The list is read once so that the bounds check and the element access use the same list,
        // even if UpdateNotes swaps it in between.
        var notes = _notes;
        if (idx < 0 || idx >= notes.Count)
        {
            await Send404Async(stream).ConfigureAwait(false);
            return;
        }

        var wav = notes[idx].WavBytes;
        if (wav == null || wav.Length <= 44)
        {
            await Send404Async(stream).ConfigureAwait(false);
            return;
        }

        long start = 0;
        var end = wav.Length - 1L;
        bool partial = false;

        if (rangeHeader != null && rangeHeader.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
        {
            // "bytes=100-199" gives start 100, end 199, length 100 and a 206 reply. "bytes=100-"
            // runs to the last byte, and any end past the array is clamped to it. A value that
            // does not split into exactly two parts is ignored, and the whole file is sent with
            // 200.
            var ranges = rangeHeader.Substring(6).Split('-');
            if (ranges.Length == 2)
            {
                partial = true;
                start = string.IsNullOrEmpty(ranges[0]) ? 0 : long.Parse(ranges[0]);
                end = string.IsNullOrEmpty(ranges[1]) ? wav.Length - 1L : long.Parse(ranges[1]);
                end = Math.Min(end, wav.Length - 1L);
            }
        }

        var len = end - start + 1;
        var status = partial ? "206 Partial Content" : "200 OK";
        var headers = new StringBuilder();
        headers.Append($"HTTP/1.1 {status}\r\n");
        headers.Append("Content-Type: audio/wav\r\n");
        headers.Append($"Content-Length: {len}\r\n");
        headers.Append("Accept-Ranges: bytes\r\n");
        if (partial)
        {
            headers.Append($"Content-Range: bytes {start}-{end}/{wav.Length}\r\n");
        }

        headers.Append("Cache-Control: no-cache\r\n");
        headers.Append("Connection: close\r\n\r\n");

        await stream.WriteAsync(Encoding.ASCII.GetBytes(headers.ToString())).ConfigureAwait(false);
        await stream.WriteAsync(wav, (int)start, (int)len).ConfigureAwait(false);
    }

    private static Task Send404Async(Stream stream)
    {
        var resp = Encoding.ASCII.GetBytes(
            "HTTP/1.1 404 Not Found\r\n" +
            "Content-Length: 0\r\n" +
            "Connection: close\r\n\r\n");
        return stream.WriteAsync(resp).AsTask();
    }

    private string BuildHtml()
    {
        var notes = _notes;
        var sb = new StringBuilder();
        for (var i = 0; i < notes.Count; i++)
        {
            var n = notes[i];
            // The src is relative, so on the page at /token/, "audio/0" requests /token/audio/0.
            // Here i is the note's position in the list read above, which is the index
            // ServeWavAsync looks up.
            sb.AppendLine($@"<div class=""note"">
  <div class=""note-meta"">
    <span class=""note-num"">Note {i + 1}</span>
    <span class=""note-dur"">{WebUtility.HtmlEncode(n.DurationText)}</span>
    <span class=""note-time"">{WebUtility.HtmlEncode(n.TimeText)}</span>
  </div>
  <audio controls preload=""metadata""><source src=""audio/{i}"" type=""audio/wav""></audio>
</div>");
        }

        if (notes.Count == 0)
        {
            sb.Append(@"<p class=""empty"">Aucune note vocale pour cette instance.</p>");
        }

        var metaParts = new List<string>();
        if (_instanceId > 0)
        {
            metaParts.Add($"Instance #{_instanceId}");
        }

        if (!string.IsNullOrEmpty(_clientName))
        {
            // The client name and the note texts are HTML-encoded before they are inserted. The
            // instance number is an int and needs no encoding.
            metaParts.Add(WebUtility.HtmlEncode(_clientName));
        }

        var metaLine = metaParts.Count > 0
            ? $"<p class=\"meta\">{string.Join(" · ", metaParts)}</p>"
            : string.Empty;

        // This is an interpolated verbatim string, so CSS braces are doubled to stay literal and
        // quotes in the markup are doubled too.
        return $@"<!DOCTYPE html>
<html lang=""fr"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width,initial-scale=1,maximum-scale=1"">
<meta name=""theme-color"" content=""#0d1117"">
<title>Notes vocales</title>
<style>
*{{box-sizing:border-box;margin:0;padding:0}}
body{{font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',sans-serif;background:#0d1117;color:#c9d1d9;padding:16px;min-height:100vh}}
h1{{font-size:18px;font-weight:700;color:#58a6ff;margin-bottom:4px;display:flex;align-items:center;gap:8px}}
h1 span{{font-size:22px}}
.meta{{color:#8b949e;font-size:13px;margin-bottom:16px;padding-left:2px}}
.note{{background:#161b22;border:1px solid #30363d;border-radius:12px;padding:14px 16px;margin:10px 0}}
.note-meta{{display:flex;align-items:center;gap:8px;margin-bottom:10px;flex-wrap:wrap}}
.note-num{{background:#1f6feb;color:#fff;border-radius:20px;padding:2px 10px;font-size:12px;font-weight:700}}
.note-dur{{color:#58a6ff;font-size:13px;font-weight:600}}
.note-time{{color:#8b949e;font-size:12px;margin-left:auto}}
audio{{width:100%;height:40px;border-radius:8px;outline:none}}
.empty{{color:#8b949e;font-size:14px;text-align:center;padding:32px 0;font-style:italic}}
.footer{{font-size:11px;color:#484f58;text-align:center;margin-top:32px;padding-bottom:16px}}
</style>
</head>
<body>
<h1><span>🎙️</span> Notes vocales</h1>
{metaLine}
{sb}
<p class=""footer"">DalvoNo · écoute en local</p>
</body>
</html>";
    }

    private static string GetLocalIp()
    {
        try
        {
            // Connecting a UDP socket sends no packet, but it makes the OS choose the outgoing
            // interface. That interface's local address is then used in the URL. If there is no
            // route, loopback is returned instead.
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect("8.8.8.8", 65530);
            return ((IPEndPoint)socket.LocalEndPoint!).Address.ToString();
        }
        catch
        {
            return "127.0.0.1";
        }
    }

    private static BitmapImage BuildQrBitmap(string url)
    {
        using var gen = new QRCodeGenerator();
        var data = gen.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
        var pngQr = new PngByteQRCode(data);
        // The image uses error-correction level M, six pixels per module, and a drawn quiet zone.
        var png = pngQr.GetGraphic(6, drawQuietZones: true);

        var bmp = new BitmapImage();
        using var ms = new MemoryStream(png);
        bmp.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so disposing the MemoryStream on return
        // does not affect the image. Freeze lets the image be used from threads other than the one
        // that built it.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Reads one byte at a time so that nothing past the end of the line is taken from the stream.
    /// Each byte becomes one char and CR is dropped. An LF or the end of the stream ends the line.
    /// </summary>
    private static async Task<string> ReadLineAsync(Stream stream)
    {
        var sb = new StringBuilder(128);
        var buf = new byte[1];
        while (true)
        {
            var n = await stream.ReadAsync(buf).ConfigureAwait(false);
            if (n == 0)
            {
                break;
            }

            var c = (char)buf[0];
            if (c == '\n')
            {
                break;
            }

            if (c != '\r')
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }
}
