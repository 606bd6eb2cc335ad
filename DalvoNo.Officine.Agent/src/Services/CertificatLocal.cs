using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>Certificat auto-signé du relais local.
/// <para>Le mode officine parle en https. Le certificat est généré une fois, gardé dans le
/// magasin de l’ordinateur, et lié au port du relais par « netsh http ».</para>
/// <para>Cycle de vie : réutilisé tant qu’il reste plus d’un mois, renouvelé sinon, cinq ans max.</para></summary>
public sealed class CertificatLocal
{
    /// <summary>Un certificat qui reste valable plus longtemps que ça est gardé ; plus proche de
    /// l’échéance, on en fabrique un neuf.</summary>
    static readonly TimeSpan MargeRenouvellement = TimeSpan.FromDays(30);

    /// <summary>
    /// Five years of validity; with the 30-day margin, one certificate is reused for about 4 years
    /// and 335 days before being replaced.
    /// </summary>
    static readonly TimeSpan Validite = TimeSpan.FromDays(5 * 365);

    /// <summary>Identifiant applicatif passé à netsh pour lier le certificat au port.</summary>
    const string AppId = "{7c1a5f42-9b3e-4a86-8d21-0f6c4b9e7a53}";

    const string Sujet = "CN=DalvoNo Officine";

    readonly ILogger<CertificatLocal> _logger;

    public CertificatLocal(ILogger<CertificatLocal> logger)
    {
        _logger = logger;
    }

    /// <summary>SHA-256 du certificat servi sur l’écoute https — <c>null</c> tant que
    /// <see cref="Preparer"/> n’a pas réussi.</summary>
    public string? Empreinte { get; private set; }

    /// <summary>Le certificat est en place et lié : sans lui, le mode officine reste fermé.</summary>
    public bool Pret => Empreinte is not null;

    /// <summary>Obtient ou crée le certificat, puis le lie au port du relais.</summary>
    public bool Preparer(int port)
    {
        try
        {
            var certificat = ObtenirOuCreer();
            if (!Lier(port, certificat.Thumbprint)) return false;
            // This is the SHA-256 of the raw DER bytes, not the SHA-1 Thumbprint that netsh takes.
            // It is set only after the binding succeeds, so Pret stays false whenever binding
            // fails.
            Empreinte = Convert.ToHexString(SHA256.HashData(certificat.RawData));
            _logger.LogInformation("Certificat local prêt sur le port {Port} (empreinte SHA-256 {Empreinte}).",
                port, Empreinte);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Certificat local indisponible : le mode officine restera fermé.");
            return false;
        }
    }

    /// <summary>
    /// Opens the LocalMachine store read-write, so it needs the rights of LocalSystem or an
    /// administrator. Without them Open throws, and Preparer returns false.
    /// </summary>
    X509Certificate2 ObtenirOuCreer()
    {
        using var magasin = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        magasin.Open(OpenFlags.ReadWrite);
        // NotAfter is in local time, like DateTime.Now, so the margin compares like with like.
        // Among several valid certificates, the one that expires latest wins.
        var existant = magasin.Certificates
            .Where(c => c.Subject == Sujet && c.HasPrivateKey)
            .Where(c => c.NotAfter - DateTime.Now > MargeRenouvellement)
            .OrderByDescending(c => c.NotAfter)
            .FirstOrDefault();
        if (existant is not null)
        {
            _logger.LogDebug("Certificat local existant réutilisé (expire le {Fin:d}).", existant.NotAfter);
            return existant;
        }
        // Reached when no certificate exists yet or every existing one is within 30 days of
        // expiry.
        var neuf = Creer();
        magasin.Add(neuf);
        // Les anciens : on s’en débarrasse (risque de choisir le mauvais pour le netsh).
        foreach (var vieux in magasin.Certificates.Where(c => c.Subject == Sujet && c.Thumbprint != neuf.Thumbprint).ToList())
        {
            // A removal that fails is ignored. An old certificate may stay in the store, but the
            // new one is still returned and bound.
            try { magasin.Remove(vieux); } catch (CryptographicException) { }
        }
        _logger.LogInformation("Nouveau certificat local généré (expire le {Fin:d}).", neuf.NotAfter);
        return neuf;
    }

    static X509Certificate2 Creer()
    {
        using var brut = Fabriquer();
        // Export + réimport pour que la clé privée soit persistée dans le magasin de la machine
        // (sinon netsh lie un certificat dont la clé est en mémoire seulement).
        var mdp = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        // The random password only protects the in-memory PFX between Export and the re-import. It
        // is not kept anywhere.
        return new X509Certificate2(brut.Export(X509ContentType.Pfx, mdp), mdp,
            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
    }

    internal static X509Certificate2 Fabriquer()
    {
        using var cle = RSA.Create(2048);
        var demande = new CertificateRequest(Sujet, cle, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        demande.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        demande.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        demande.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));   // serverAuth
        demande.CertificateExtensions.Add(NomsAlternatifs());
        // NotBefore is set one day in the past, so a client whose clock is slightly behind still
        // sees the certificate as valid.
        return demande.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.Add(Validite));
    }

    static X509Extension NomsAlternatifs()
    {
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        // If the host name cannot be read, it is left out of the names. localhost and the
        // addresses still go in.
        try { san.AddDnsName(Dns.GetHostName()); } catch (Exception) { }
        foreach (var adresse in AdressesPrivees()) san.AddIpAddress(adresse);
        return san.Build(critical: false);
    }

    /// <summary>IP privées IPv4 des interfaces actives (192.168, 10, 172.16–31) : les postes
    /// officine atteignent le relais par une d’entre elles.</summary>
    static IEnumerable<IPAddress> AdressesPrivees()
    {
        NetworkInterface[] interfaces;
        try { interfaces = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException) { yield break; }
        foreach (var nic in interfaces)
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var ua in nic.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var o = ua.Address.GetAddressBytes();
                // Only the second octet decides the 172 range: 172.20.x.x is kept, 172.32.x.x is
                // dropped.
                if (o[0] == 10 || (o[0] == 192 && o[1] == 168) || (o[0] == 172 && o[1] is >= 16 and <= 31))
                    yield return ua.Address;
            }
        }
    }

    bool Lier(int port, string empreinteSha1)
    {
        var ipport = $"0.0.0.0:{port}";
        // The delete's result is ignored. It fails when no binding exists yet, and add fails when
        // one already exists on the same address and port.
        Netsh($"http delete sslcert ipport={ipport}");
        var (code, sortie) = Netsh($"http add sslcert ipport={ipport} certhash={empreinteSha1} appid={AppId} certstorename=MY");
        if (code == 0) return true;
        _logger.LogError(
            "Impossible de lier le certificat au port {Port} (netsh a rendu {Code}). Le mode officine reste fermé. " +
            "Si le service ne tourne pas en LocalSystem, passer cette commande en administrateur : " +
            "netsh http add sslcert ipport={Point} certhash={Empreinte} appid={AppId} certstorename=MY. Détail : {Sortie}",
            port, code, ipport, empreinteSha1, AppId, sortie.Trim());
        return false;
    }

    (int Code, string Sortie) Netsh(string arguments)
    {
        var info = new ProcessStartInfo("netsh", arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var netsh = Process.Start(info);
        if (netsh is null) return (-1, "netsh introuvable");
        // Output and error streams are concatenated only to go into the log message on failure.
        var sortie = netsh.StandardOutput.ReadToEnd() + netsh.StandardError.ReadToEnd();
        netsh.WaitForExit(TimeSpan.FromSeconds(30));
        // If netsh is still running after 30 s, -1 is returned, and Lier treats that as a failed
        // binding.
        return (netsh.HasExited ? netsh.ExitCode : -1, sortie);
    }
}
