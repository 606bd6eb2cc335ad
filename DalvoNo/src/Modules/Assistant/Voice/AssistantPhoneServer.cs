/*
 * Runs a small HTTPS endpoint on the local network so a phone browser can send questions to the
 * desktop assistant and then poll for the answers. Demarrer loads the saved self-signed
 * certificate, or creates and saves one. It then opens a TcpListener on every interface and starts
 * an accept loop. Each connection gets a TLS handshake, one hand-parsed request and one response,
 * and is then closed. POST /question raises QuestionRecue; GET /reponse reads the
 * AssistantPhoneChannel that PublierReponse writes into, matched by sequence number; any other GET
 * returns the embedded page. Arreter cancels the loop and resets the channel.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoNo.Modules.Assistant.Voice;

/// <summary>
/// Serveur HTTPS du téléphone. HTTPS n'a rien de décoratif ici :
/// le canal du micro (getUserMedia) exige un contexte sécurisé — une
/// page en HTTP simple refuse d'ouvrir le micro.
///
/// Le certificat est auto-signé, créé au premier démarrage. Le navigateur
/// affiche donc une alerte unique, à accepter une fois sur le téléphone.
/// </summary>
public sealed class AssistantPhoneServer : IDisposable
{
    // Le certificat est ENREGISTRÉ sur le disque. Sans ça, chaque
    // démarrage en refabriquait un nouveau : le QR code affiché avant le
    // redémarrage ne correspondait plus, et le Wi-Fi en marchait plus.
    private static readonly string CheminCertificat = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "AssistantPhone.pfx");
    /// <summary>
    /// The same constant is used to export the saved file and to open it again, so both sides must
    /// stay identical or loading an existing file fails.
    /// </summary>
    private const string MotDePasseCertificat = "BrinoVanssistant";

    /// <summary>
    /// Fixed for the lifetime of the object; Url and the listener both use it.
    /// </summary>
    private readonly int _port;
    /// <summary>
    /// Shared by the request handlers and PublierReponse; the host writes answers into it and the
    /// polling requests read them back.
    /// </summary>
    private readonly AssistantPhoneChannel _canal = new();
    /// <summary>
    /// Doubles as the running flag: non-null exactly between Demarrer and Arreter.
    /// </summary>
    private TcpListener? _listener;
    /// <summary>
    /// Loaded or created on the first Demarrer and kept across stop/start cycles; it is disposed
    /// only by Dispose.
    /// </summary>
    private X509Certificate2? _cert;
    /// <summary>
    /// Replaced on each Demarrer, because a token source that has been cancelled cannot be reused
    /// for a new accept loop.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private bool _disposed;

    /// <summary>
    /// Empty while stopped; filled with the detected address and port when started.
    /// </summary>
    public string Url { get; private set; } = string.Empty;

    /// <summary>
    /// Only stores the port; nothing opens until Demarrer is called.
    /// </summary>
    public AssistantPhoneServer(int port = 8098)
    {
        _port = port;
    }

    /// <summary>
    /// Levé quand le téléphone envoie une question. Le texte est déjà
    /// reconnu — le serveur ne sait rien du micro lui-même.
    /// </summary>
    public event EventHandler<QuestionTelephone>? QuestionRecue;

    /// <summary>
    /// Reflects _listener, which Demarrer sets and Arreter clears.
    /// </summary>
    public bool EnMarche => _listener != null;

    public void Demarrer()
    {
        // Calling Demarrer twice is harmless; the second call does nothing.
        if (_listener != null) return;

        // The detected LAN address is used both in the advertised Url and, when a new certificate
        // is made, in its subject alternative names.
        var ip = IpLocale();
        Url = $"https://{ip}:{_port}/";

        // Réutiliser le même certificat d'un démarrage à l'autre. Le
        // navigateur se souvient de l'avoir accepté ; s'il change, il
        // redemande — et le téléphone enregistré dans le QR code n'est
        // plus le bon.
        _cert = File.Exists(CheminCertificat)
            ? new X509Certificate2(CheminCertificat, MotDePasseCertificat)
            : CreerCertificat(ip);
        // Only a freshly created certificate reaches this branch, because a loaded one came from
        // the existing file; it is exported with its private key so the next start can reload it.
        if (!File.Exists(CheminCertificat))
        {
            var pfx = _cert.Export(X509ContentType.Pfx, MotDePasseCertificat);
            File.WriteAllBytes(CheminCertificat, pfx);
        }

        // A fresh token source is needed here, since a previous Arreter left the old one
        // cancelled.
        _cts = new CancellationTokenSource();
        // IPAddress.Any accepts connections on every interface, not just the address shown in Url.
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.Start();
        // Fire-and-forget: Demarrer returns at once while the loop keeps accepting until the token
        // is cancelled or the listener stops.
        _ = BoucleAcceptationAsync(_cts.Token);
    }

    public void Arreter()
    {
        // Cancelling first and then stopping the listener makes the pending AcceptTcpClientAsync
        // throw, which ends the accept loop.
        _cts.Cancel();
        try { _listener?.Stop(); } catch { }
        _listener = null;
        Url = string.Empty;
        // Clears pending channel state so a later start does not serve an answer left over from
        // this session.
        _canal.Reinitialiser();
    }

    public void Dispose()
    {
        // Makes Dispose idempotent, so the certificate is never disposed twice.
        if (_disposed) return;
        _disposed = true;
        Arreter();
        // Released only after Arreter, so no new handshake can pick up a disposed certificate.
        _cert?.Dispose();
    }

    /// <summary>
    /// Publie la réponse de l'assistant ; le téléphone la récupère à son
    /// prochain passage sur /reponse.
    /// </summary>
    public void PublierReponse(string texte)
    {
        // Only stores the text; delivery happens when the phone next polls /reponse with an older
        // sequence.
        _canal.PublierReponse(texte);
    }

    // ── Boucle d'acceptation ──────────────────────────────────────────

    private async Task BoucleAcceptationAsync(CancellationToken ct)
    {
        // The token is checked once per accepted client; a cancellation during the wait surfaces
        // as an exception instead.
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            // Any failure here, whether cancellation, a stopped listener or a socket error, ends
            // the loop for good.
            try { client = await _listener!.AcceptTcpClientAsync(ct); }
            catch { break; }
            // Not awaited, so connections are handled concurrently and a slow phone never holds up
            // the next accept.
            _ = TraiterClientAsync(client, ct);
        }
    }

    private async Task TraiterClientAsync(TcpClient client, CancellationToken ct)
    {
        // Un téléphone abandonné ne doit pas garder le fil pendant des
        // minutes : on coupe tous les petits délais.
        client.ReceiveTimeout = 8000;
        // Values are in milliseconds: 8 seconds to receive and 30 seconds to send.
        client.SendTimeout = 30000;

        try
        {
            // With leaveInnerStreamOpen set to false, disposing the SslStream also closes the
            // network stream underneath it.
            using var ssl = new SslStream(client.GetStream(), false);
            // No client certificate is requested, and only TLS 1.2 and 1.3 are offered; the
            // handshake uses the certificate chosen in Demarrer.
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _cert,
                ClientCertificateRequired = false,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, ct);

            // Les requêtes sont minuscules : lire l'en-tête suffit,
            // on n'a besoin du corps (Content-Length) que d'une fois.
            var entete = await LireEnteteAsync(ssl, ct);
            // Null means the peer closed the connection before the blank line, or the header went
            // over 16 KiB; nothing is sent back in either case.
            if (entete == null) return;

            // Splitting on '\n' leaves a trailing '\r' on each line, which the Trim calls remove.
            var lignes = entete.Split('\n');
            // For example, "GET /reponse?apres=3 HTTP/1.1" gives methode "GET" and chemin
            // "/reponse?apres=3"; a request line with a single token falls back to "/".
            var requete = lignes[0].Trim().Split(' ');
            string methode = requete[0].ToUpperInvariant();
            string chemin = requete.Length > 1 ? requete[1] : "/";

            // Stays 0 when there is no Content-Length header, which later makes the question body
            // empty.
            int longueur = 0;
            foreach (var ligne in lignes)
            {
                var l = ligne.Trim();
                // "Content-Length:" is 15 characters long, hence Substring(15); "Content-Length:
                // 42" yields 42. Each matching line overwrites the value, and a failed parse sets
                // it back to 0.
                if (l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(l.Substring(15).Trim(), out longueur);
            }

            // ── GET /reponse?apres= : le téléphone attend la réponse ──
            if (methode == "GET" && chemin.StartsWith("/reponse", StringComparison.Ordinal))
            {
                // This route is tested before the generic GET branch; with the order reversed,
                // polling requests would receive the HTML page.
                await EnvoyerAsync(ssl, 200, "application/json", ReponseJson(chemin));
                return;
            }

            if (methode == "GET")
            {
                // Every other GET path, not only "/", returns the page.
                await EnvoyerAsync(ssl, 200, "text/html; charset=utf-8", PageMobile());
                return;
            }

            if (methode == "POST" && chemin.StartsWith("/question", StringComparison.Ordinal))
            {
                // The body still waiting on the stream is read there, using the announced length.
                await RecevoirQuestionAsync(ssl, longueur, ct);
                return;
            }

            // The status line still carries "OK" as its reason phrase, because EnvoyerAsync always
            // writes it.
            await EnvoyerAsync(ssl, 404, "text/plain; charset=utf-8", "Introuvable");
        }
        catch (OperationCanceledException) { /* arrêt */ }
        catch (Exception) { /* téléphone déconnecté, navigateur bizarre */ }
        finally
        {
            // Runs on every path, including failed handshakes and cancellation, so each socket is
            // released after its single request.
            client.Dispose();
        }
    }

    private async Task RecevoirQuestionAsync(SslStream ssl, int longueur, CancellationToken ct)
    {
        // With no body, Parse on the empty string throws a JsonException; it is caught, the text
        // stays empty, and the phone still receives an "ok" reply.
        var corps = string.Empty;
        if (longueur > 0)
        {
            // Le corps est lu par morceaux : la mémoire ne grandit qu'avec
            // les octets réellement reçus, pas avec le Content-Length annoncé.
            using var memoire = new MemoryStream();
            // Fixed at 4 KiB, which caps how much a single read can return.
            var tampon = new byte[4096];
            while (memoire.Length < longueur)
            {
                // For a length of 10000, the reads ask for 4096, then 4096, then 1808 bytes.
                int aLire = (int)Math.Min(tampon.Length, longueur - memoire.Length);
                int n = await ssl.ReadAsync(tampon.AsMemory(0, aLire), ct);
                // If the stream ends early, the partial body is kept and parsed as it is.
                if (n <= 0) break;
                memoire.Write(tampon, 0, n);
            }
            // GetBuffer avoids a copy, but its array can be longer than the data, so only the
            // first Length bytes are decoded.
            corps = Encoding.UTF8.GetString(memoire.GetBuffer(), 0, (int)memoire.Length);
        }

        var texte = string.Empty;
        bool vocal = false;
        try
        {
            // Only the "texte" and "vocal" properties are read; anything else in the object is
            // ignored.
            using var doc = JsonDocument.Parse(corps);
            if (doc.RootElement.TryGetProperty("texte", out var t))
                texte = t.GetString() ?? string.Empty;
            // Only a JSON true counts; the string "true" or the number 1 leaves vocal false.
            if (doc.RootElement.TryGetProperty("vocal", out var v))
                vocal = v.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { }

        // La séquence relevée AVANT de pousser la question : c'est ce que le
        // téléphone attend, rien de plus ancien ne peut le satisfaire.
        long apres = _canal.Sequence;

        // Blank or whitespace-only questions raise no event, yet they still get the same reply
        // below.
        if (!string.IsNullOrWhiteSpace(texte))
        {
            // Handlers run synchronously on this connection's task, before the reply is written,
            // so a slow handler delays the phone's acknowledgement.
            QuestionRecue?.Invoke(this, new QuestionTelephone
            {
                Texte = texte.Trim(),
                Vocal = vocal
            });
        }

        // For example, {"ok":true,"apres":5}; the page stores 5 and then polls /reponse?apres=5.
        await EnvoyerAsync(ssl, 200, "application/json", $"{{\"ok\":true,\"apres\":{apres}}}");
    }

    /// <summary>
    /// Le téléphone interroge à courte intervalle : on lui dit si sa
    /// réponse est arrivée. Tant qu'elle ne l'est pas, il réessaie — pas
    /// de socket tenu pendant la réflexion de l'assistant.
    /// </summary>
    private string ReponseJson(string chemin)
    {
        // Stays 0 when the parameter is missing or not a valid number.
        long apres = 0;
        // "apres=" is 6 characters, hence i + 6; in "/reponse?apres=12&x=1" the value is cut at
        // '&' and gives 12.
        int i = chemin.IndexOf("apres=", StringComparison.Ordinal);
        if (i >= 0)
            long.TryParse(chemin.Substring(i + 6).Split('&')[0], out apres);

        // When the answer is not ready, only the current sequence is returned, and the page keeps
        // polling once a second.
        var r = _canal.Consulter(apres);
        if (!r.Prete) return $"{{\"prete\":false,\"sequence\":{r.Sequence}}}";

        // Serialize produces a quoted JSON string with quotes and line breaks escaped, so the
        // answer can be inserted into the hand-built object as it is.
        var texte = JsonSerializer.Serialize(r.Texte);
        return $"{{\"prete\":true,\"sequence\":{r.Sequence},\"texte\":{texte}}}";
    }

    private static async Task<string?> LireEnteteAsync(SslStream ssl, CancellationToken ct)
    {
        var memoire = new MemoryStream();
        var octet = new byte[1];

        // On lit octet par octet jusqu'à la ligne vide qui clôt l'en-tête,
        // en gardant le texte pour l'interpréter. C'est lent en théorie,
        // négligeable pour des requêtes de quelques octets.
        int fins = 0;
        // fins counts '\n' bytes separated only by '\r'. With "\r\n\r\n", the first '\n' gives 1,
        // the '\r' keeps it, and the second '\n' gives 2. A bare "\n\n" also ends the header.
        while (fins < 2)
        {
            int n = await ssl.ReadAsync(octet.AsMemory(0, 1), ct);
            // A read of zero bytes means the peer closed the stream before the header was
            // complete.
            if (n == 0) return null;
            memoire.WriteByte(octet[0]);

            if (octet[0] == (byte)'\n') fins++;
            else if (octet[0] != (byte)'\r') fins = 0;

            // At 16384 bytes the request is abandoned, which bounds memory for a header that never
            // ends.
            if (memoire.Length > 16 * 1024) return null; // garde anti-flood
        }

        // Decoded as ASCII; any byte outside that range becomes '?', which is harmless for the
        // request line and headers parsed here.
        return Encoding.ASCII.GetString(memoire.ToArray());
    }

    private static async Task EnvoyerAsync(SslStream ssl, int code, string type, string corps)
    {
        // Content-Length must be the UTF-8 byte count, not the character count: "é" is one
        // character but two bytes.
        var octets = Encoding.UTF8.GetBytes(corps);
        // "Connection: close" matches the handler, which serves one request per connection;
        // "no-store" keeps browsers from caching polling results.
        var entete = $"HTTP/1.1 {code} OK\r\nContent-Type: {type}\r\n" +
                     $"Content-Length: {octets.Length}\r\nCache-Control: no-store\r\n" +
                     "Connection: close\r\n\r\n";

        await ssl.WriteAsync(Encoding.ASCII.GetBytes(entete));
        await ssl.WriteAsync(octets);
        await ssl.FlushAsync();
    }

    // ── Certificat ────────────────────────────────────────────────────

    /// <summary>
    /// Auto-signé. L'IP du poste y est inscrite : c'est ce qui autorise
    /// le téléphone à se connecter sans alerte « site impossible à
    /// vérifier » en plus de l'alerte de sécurité.
    /// </summary>
    private static X509Certificate2 CreerCertificat(string ip)
    {
        // A 2048-bit RSA key pair; the using statement disposes this object once the certificate
        // has been re-imported below.
        using var rsa = RSA.Create(2048);

        var demande = new CertificateRequest(
            "CN=BrinoVanssistant", rsa,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // Marks the certificate as not being a CA; the final argument makes the extension
        // critical.
        demande.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        // Limits the key to signatures and key encipherment, which is what a TLS server key needs.
        demande.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        // A non-critical enhanced key usage extension with a single purpose OID.
        demande.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

        // The LAN address is fixed when the certificate is created; later starts reuse the saved
        // file, whatever IpLocale returns at that time.
        var sans = new SubjectAlternativeNameBuilder();
        sans.AddIpAddress(IPAddress.Parse(ip));
        sans.AddIpAddress(IPAddress.Loopback);
        sans.AddDnsName("localhost");
        demande.CertificateExtensions.Add(sans.Build());

        // Un peu de marge d'horloge, sinon le téléphone le juge « encore pas valide ».
        var du = DateTimeOffset.UtcNow.AddMinutes(-5);
        // Valid for five years from creation, starting five minutes in the past.
        var au = DateTimeOffset.UtcNow.AddYears(5);

        // The result is self-signed, so the phone has no chain to validate and shows a warning
        // until the certificate is accepted.
        var cert = demande.CreateSelfSigned(du, au);

        // Ré-émis en PFX pour que .NET en fasse une clé utilisable.
        return new X509Certificate2(cert.Export(X509ContentType.Pfx), (string?)null,
            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
    }

    private static string IpLocale()
    {
        // Le poste n'a pas forcément une seule adresse : on ouvre une
        // socket UDP (sans rien envoyer) et on regarde par quelle
        // interface elle part — c'est celle du réseau local.
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
        try
        {
            // Connecting a UDP socket sends no packet; it only makes the system choose a route,
            // and LocalEndPoint then holds that interface's address.
            s.Connect("8.8.8.8", 65530);
            return ((IPEndPoint)s.LocalEndPoint!).Address.ToString();
        }
        catch
        {
            // Used when no route exists, for example with no network; the Url then points to
            // loopback, which the phone cannot reach.
            return "127.0.0.1";
        }
    }

    // ── Page du téléphone ─────────────────────────────────────────────

    public static string PageMobile() => """
<!DOCTYPE html>
<html lang="fr">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1, maximum-scale=1">
<title>Assistant DalvoNo</title>
<style>
  :root { --vert:#16a34a; --vert-clair:#dcfce7; --gris:#6b7280; --bord:#e5e7eb; }
  * { box-sizing:border-box; -webkit-tap-highlight-color:transparent; }
  body { margin:0; font-family:-apple-system,system-ui,"Segoe UI",Roboto,sans-serif;
         background:#f8fafc; color:#111827; padding:16px 14px 40px; }
  h1 { font-size:19px; margin:0 0 2px; }
  .sous { font-size:13px; color:var(--gris); margin:0 0 16px; }
  .modes { display:flex; gap:8px; margin-bottom:16px; }
  .mode { flex:1; padding:11px 8px; border:1px solid var(--bord); background:#fff; border-radius:10px;
          font-size:14px; font-weight:600; color:var(--gris); }
  .mode.actif { background:var(--vert); border-color:var(--vert); color:#fff; }
  #micro { width:100%; padding:22px; font-size:17px; font-weight:700; color:#fff; background:var(--vert);
           border:0; border-radius:14px; }
  #micro.ecoute { background:#dc2626; }
  #micro:disabled { background:#9ca3af; }
  .champ { display:flex; gap:8px; margin-top:12px; }
  .champ input { flex:1; padding:13px; font-size:15px; border:1px solid var(--bord); border-radius:10px; }
  .champ button { padding:13px 16px; font-size:15px; font-weight:600; color:#fff; background:#334155;
                  border:0; border-radius:10px; }
  .bloc { margin-top:18px; padding:14px; background:#fff; border:1px solid var(--bord); border-radius:12px; }
  .bloc h2 { font-size:12px; text-transform:uppercase; letter-spacing:.04em; color:var(--gris); margin:0 0 8px; }
  #question { background:var(--vert-clair); border-color:#bbf7d0; }
  #reponse { font-size:15px; line-height:1.5; white-space:pre-wrap; }
  .etat { font-size:13px; color:var(--gris); margin-top:14px; text-align:center; min-height:18px; }
  .cache { display:none; }
  #relire { margin-top:10px; padding:10px 14px; font-size:14px; font-weight:600; color:var(--vert);
            background:var(--vert-clair); border:0; border-radius:9px; }
</style>
</head>
<body>
  <h1>Assistant DalvoNo</h1>
  <p class="sous">Posez votre question sur le logiciel. La réponse arrive ici.</p>

  <div class="modes">
    <button class="mode actif" id="modeEcrit">Réponse écrite</button>
    <button class="mode" id="modeVocal">Réponse vocale</button>
  </div>

  <button id="micro">🎤 Appuyer et parler</button>

  <div class="champ">
    <input id="saisie" type="text" placeholder="…ou écrivez votre question" autocomplete="off">
    <button id="envoyer">Envoyer</button>
  </div>

  <div class="bloc cache" id="question"><h2>Votre question</h2><div id="questionTexte"></div></div>
  <div class="bloc cache" id="blocReponse">
    <h2>Réponse</h2>
    <div id="reponse"></div>
    <button id="relire" class="cache">🔊 Relire</button>
  </div>

  <div class="etat" id="etat"></div>

<script>
(function () {
  var vocal = false, sequence = 0, sondage = null;
  var etat = document.getElementById('etat');
  var micro = document.getElementById('micro');
  var blocQ = document.getElementById('question');
  var texteQ = document.getElementById('questionTexte');
  var blocR = document.getElementById('blocReponse');
  var texteR = document.getElementById('reponse');
  var relire = document.getElementById('relire');

  function choisirMode(v) {
    vocal = v;
    document.getElementById('modeVocal').classList.toggle('actif', v);
    document.getElementById('modeEcrit').classList.toggle('actif', !v);
    try { localStorage.setItem('sp_mode_vocal', v ? '1' : '0'); } catch (e) {}
  }
  try { choisirMode(localStorage.getItem('sp_mode_vocal') === '1'); } catch (e) {}
  document.getElementById('modeVocal').onclick = function () { choisirMode(true); };
  document.getElementById('modeEcrit').onclick = function () { choisirMode(false); };

  function lire(texte) {
    if (!('speechSynthesis' in window)) { etat.textContent = 'Lecture vocale non disponible sur ce téléphone.'; return; }
    window.speechSynthesis.cancel();
    var m = new SpeechSynthesisUtterance(texte);
    m.lang = 'fr-FR'; m.rate = 1;
    window.speechSynthesis.speak(m);
  }
  relire.onclick = function () { lire(texteR.textContent); };

  function envoyer(question) {
    question = (question || '').trim();
    if (!question) return;

    texteQ.textContent = question;
    blocQ.classList.remove('cache');
    blocR.classList.add('cache');
    relire.classList.add('cache');
    etat.textContent = 'Envoyé au poste…';

    var x = new XMLHttpRequest();
    x.open('POST', '/question');
    x.setRequestHeader('Content-Type', 'application/json');
    x.onload = function () {
      try { sequence = JSON.parse(x.responseText).apres; } catch (e) {}
      etat.textContent = "L'assistant réfléchit…";
      attendre();
    };
    x.onerror = function () { etat.textContent = 'Poste injoignable. Vérifiez le Wi-Fi.'; };
    x.send(JSON.stringify({ texte: question, vocal: vocal }));
  }

  function attendre() {
    if (sondage) clearInterval(sondage);
    var essais = 0;
    sondage = setInterval(function () {
      if (++essais > 90) { clearInterval(sondage); etat.textContent = 'Pas de réponse du poste.'; return; }
      var x = new XMLHttpRequest();
      x.open('GET', '/reponse?apres=' + sequence);
      x.onload = function () {
        var r; try { r = JSON.parse(x.responseText); } catch (e) { return; }
        if (!r.prete) return;
        clearInterval(sondage);
        sequence = r.sequence;
        texteR.textContent = r.texte;
        blocR.classList.remove('cache');
        etat.textContent = '';
        if (vocal) { lire(r.texte); relire.classList.remove('cache'); }
      };
      x.send();
    }, 1000);
  }

  document.getElementById('envoyer').onclick = function () {
    var champ = document.getElementById('saisie');
    envoyer(champ.value); champ.value = '';
  };
  document.getElementById('saisie').addEventListener('keydown', function (e) {
    if (e.key === 'Enter') document.getElementById('envoyer').click();
  });

  // Dictée : reconnaissance du navigateur. Le poste ne reçoit que du texte.
  var Reco = window.SpeechRecognition || window.webkitSpeechRecognition;
  if (!Reco) {
    micro.disabled = true;
    micro.textContent = '🎤 Dictée non disponible';
    etat.textContent = 'Ce navigateur ne sait pas dicter : écrivez votre question ci-dessus.';
    return;
  }

  var reco = new Reco();
  reco.lang = 'fr-FR';
  reco.interimResults = false;
  reco.maxAlternatives = 1;
  var ecoute = false;

  micro.onclick = function () {
    if (ecoute) { reco.stop(); return; }
    try { reco.start(); } catch (e) {}
  };
  reco.onstart = function () {
    ecoute = true; micro.classList.add('ecoute');
    micro.textContent = '⏹ J’écoute… appuyer pour arrêter';
    etat.textContent = '';
  };
  reco.onend = function () {
    ecoute = false; micro.classList.remove('ecoute');
    micro.textContent = '🎤 Appuyer et parler';
  };
  reco.onerror = function (e) {
    etat.textContent = e.error === 'not-allowed'
      ? 'Micro refusé : autorisez le micro pour ce site.'
      : 'Dictée impossible (' + e.error + '). Écrivez votre question.';
  };
  reco.onresult = function (e) { envoyer(e.results[0][0].transcript); };
})();
</script>
</body>
</html>
""";
}
