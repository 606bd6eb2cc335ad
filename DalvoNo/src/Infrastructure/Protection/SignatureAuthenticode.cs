using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace DalvoNo.Infrastructure.Protection;

/// <summary>
/// Verdict de la vérification Authenticode d'un binaire : accepté ou non, signataire Soldavo
/// épinglé ou non, horodatage prouvé s'il y en a un, nom du signataire et raison lisible.
/// </summary>
public sealed record VerdictSignature(
    bool Accepte,
    bool SoldavoEpingle,
    DateTimeOffset? Horodatage,
    string? Signataire,
    string Raison);

/// <summary>
/// Checks a signed executable in two stages: the embedded signature must decode and name a
/// certificate, then Windows must accept the file; a pinned publisher may pass without a trusted
/// root.
/// </summary>
public static class SignatureAuthenticode
{
    /// <summary>Empreinte SHA-1 du certificat de signature Soldavo épinglé.</summary>
    public const string EmpreinteSoldavo = "49016789FA0F9753DEE60710DDBF305CA2AAA371";
    /// <summary>
    /// Thumbprints are compared ignoring case, so any casing of the hex works; an empty array
    /// disables the pinned exemption entirely.
    /// </summary>
    internal static string[] EmpreintesEpinglees = { EmpreinteSoldavo };

    // 800B0109 et 800B010A : racine non approuvée ou chaîne incomplète — acceptées seulement
    // pour un signataire épinglé.
    private const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);
    private const int CERT_E_CHAINING = unchecked((int)0x800B010A);

    private static readonly Guid ActionVerificationV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const string OidHorodatageRfc3161 = "1.3.6.1.4.1.311.3.3.1";
    private const string OidUsageHorodatage = "1.3.6.1.5.5.7.3.8";

    public static VerdictSignature Verifier(string chemin)
    {
        try
        {
            var cms = LireSignature(chemin);
            if (cms is null)
                return new VerdictSignature(false, false, null, null, "non signé");

            var signataire = cms.SignerInfos.Count > 0 ? cms.SignerInfos[0] : null;
            var cert = signataire?.Certificate;
            if (cert is null)
                return new VerdictSignature(false, false, null, null, "signature sans certificat");

            // Only the first signer is inspected; extra signers never influence the pin decision.
            var epingle = EmpreintesEpinglees.Contains(cert.Thumbprint, StringComparer.OrdinalIgnoreCase);
            var nom = cert.GetNameInfo(X509NameType.SimpleName, false);

            var verdict = WinVerifyTrustFichier(chemin);
            // The root and chaining exemptions apply only to a pinned signer; any other nonzero
            // status, including a bad hash, is refused even for the pin.
            var accepte = verdict == 0 || (epingle && verdict is CERT_E_UNTRUSTEDROOT or CERT_E_CHAINING);
            if (!accepte)
                return new VerdictSignature(false, epingle, null, nom,
                    $"signature refusée par Windows (0x{verdict:X8})");

            // Horodatage : jeton RFC 3161 ou, à défaut, attribut signing-time d'une
            // contre-signature. Sans preuve valide la réponse est null.
            var horodatage = LireHorodatage(signataire!);
            return new VerdictSignature(true, epingle, horodatage, nom,
                verdict == 0 ? "chaîne de confiance" : "signataire Soldavo épinglé");
        }
        catch (Exception ex)
        {
            // Any exception, including a missing file or an undecodable blob, becomes a plain
            // refusal rather than propagating.
            return new VerdictSignature(false, false, null, null, $"illisible ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Lit le bloc de certificat d'un PE tel que <c>WIN_CERTIFICATE</c> le décrit. Lecture
    /// brute : rien n'est validé ici ; renvoie <c>null</c> si le bloc n'est pas un PKCS#7 Authenticode.
    /// </summary>
    internal static SignedCms? LireSignature(string chemin)
    {
        using var flux = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var lecteur = new BinaryReader(flux);

        // Every offset read below is bounds-checked against the file length, so a truncated file
        // returns null instead of reading past the end.
        if (flux.Length < 0x40 || lecteur.ReadUInt16() != 0x5A4D) return null;
        flux.Position = 0x3C;
        var ePath = lecteur.ReadInt32();
        // The 24 bytes cover the PE signature and file header that are read next.
        if (ePath <= 0 || ePath > flux.Length - 24) return null;
        flux.Position = ePath;
        if (lecteur.ReadUInt32() != 0x00004550) return null; // PE\0\0

        // Skips the 4-byte signature and the 20-byte file header to reach the optional header
        // magic.
        flux.Position = ePath + 4 + 20;
        var optionnel = lecteur.ReadUInt16();
        // The data directories begin 96 bytes into a PE32 optional header and 112 into PE32+; the
        // extra 24 is the signature plus file header.
        var tailleEntetesRepertoires = optionnel switch { 0x10B => 24 + 96, 0x20B => 24 + 112, _ => -1 };
        if (tailleEntetesRepertoires < 0) return null;

        // IMAGE_DIRECTORY_ENTRY_SECURITY : le seul répertoire dont la cible n'est pas une RVA.
        var entreeSecurite = ePath + tailleEntetesRepertoires;

        // The security entry is the fifth directory, at index 4 times 8 bytes, hence 32.
        flux.Position = entreeSecurite + 32;
        var offset = lecteur.ReadUInt32();
        var taille = lecteur.ReadUInt32();
        // The sum is taken in 64 bits so an offset near 4 GiB cannot wrap past the length check.
        if (offset == 0 || taille < 8 || (long)((ulong)offset + taille) > flux.Length) return null;

        flux.Position = offset;
        var dwLength = lecteur.ReadInt32();
        lecteur.ReadUInt16(); // revision
        // The 8 subtracted below is the length, revision and type header; a declared length larger
        // than the directory size is rejected.
        if (lecteur.ReadUInt16() != 0x0002 || dwLength < 8 || dwLength > taille) return null; // WIN_CERT_TYPE_PKCS_SIGNED_DATA

        var pkcs7 = lecteur.ReadBytes(dwLength - 8);
        var cms = new SignedCms();
        cms.Decode(pkcs7);
        return cms;
    }

    internal static DateTimeOffset? LireHorodatage(SignerInfo signataire)
    {
        foreach (var attribut in signataire.UnsignedAttributes)
        {
            if (attribut.Oid?.Value != OidHorodatageRfc3161) continue;
            foreach (AsnEncodedData valeur in attribut.Values)
            {
                // Le jeton doit prouver que c'est bien SA signature qu'il date,
                // avec un certificat chaîné jusqu'à une ancre : sinon c'est un horodatage
                // qu'un autre a produit.
                if (!Rfc3161TimestampToken.TryDecode(valeur.RawData, out var jeton, out _)) continue;
                // The returned certificate is the one that signed the token, and it is the one
                // chained below.
                if (!jeton.VerifySignatureForSignerInfo(signataire, out var certificat) || certificat is null) continue;

                var chaine = new X509Chain();
                try
                {
                    // Revocation is not consulted; the chain must only be valid for time-stamping
                    // at the stamped instant.
                    chaine.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chaine.ChainPolicy.ApplicationPolicy.Add(new Oid(OidUsageHorodatage));
                    // The chain is evaluated at the token's own time, so a timestamping
                    // certificate that has since expired still validates.
                    chaine.ChainPolicy.VerificationTime = jeton.TokenInfo.Timestamp.LocalDateTime;
                    if (!chaine.Build(certificat)) continue;
                    return jeton.TokenInfo.Timestamp;
                }
                finally
                {
                    chaine.Dispose();
                }
            }
        }

        // Repli : contre-signature PKCS#9 dont le signing-time est validé par la chaîne à cet instant.
        foreach (var contre in signataire.CounterSignerInfos)
        {
            try
            {
                // Only the cryptographic signature is verified here; the certificate's trust comes
                // from the chain built further down.
                contre.CheckSignature(verifySignatureOnly: true);
                var quand = contre.SignedAttributes
                    .Cast<CryptographicAttributeObject>()
                    .Where(a => a.Oid?.Value == "1.2.840.113549.1.9.5")
                    .SelectMany(a => a.Values.Cast<AsnEncodedData>())
                    .Select(v => (DateTime?)new Pkcs9SigningTime(v.RawData).SigningTime)
                    .FirstOrDefault();
                if (quand is null || contre.Certificate is null) continue;

                // The signing-time is treated as UTC before being converted for the chain and the
                // result.
                var instant = DateTime.SpecifyKind(quand.Value, DateTimeKind.Utc);
                using var chaine = new X509Chain();
                chaine.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chaine.ChainPolicy.ApplicationPolicy.Add(new Oid(OidUsageHorodatage));
                chaine.ChainPolicy.VerificationTime = instant.ToLocalTime();
                if (!chaine.Build(contre.Certificate)) continue;

                return new DateTimeOffset(instant);
            }
            catch (CryptographicException)
            {
                // Contre-signature absente, tronquée ou sans temps : on ne l'invente pas.
            }
        }

        return null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;          // WTD_UI_NONE : jamais de boîte de dialogue
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;       // WTD_CHOICE_FILE
        public nint pFile;
        public uint dwStateAction;       // WTD_STATEACTION_IGNORE
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WintrustData data);

    internal static int WinVerifyTrustFichier(string chemin)
    {
        var infoFichier = new WintrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
            pcwszFilePath = chemin
        };
        var pInfoFichier = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(infoFichier, pInfoFichier, false);
            var data = new WintrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = 2,                  // WTD_UI_NONE
                fdwRevocationChecks = 0,         // WTD_REVOKE_NONE
                dwUnionChoice = 1,               // WTD_CHOICE_FILE
                pFile = pInfoFichier,
                dwStateAction = 0,               // WTD_STATEACTION_IGNORE : pas d'état à libérer
                dwProvFlags = 0x00000010 | 0x00001000 // WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL
            };
            var action = ActionVerificationV2;
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data); // INVALID_HANDLE_VALUE
        }
        finally
        {
            Marshal.DestroyStructure<WintrustFileInfo>(pInfoFichier);
            Marshal.FreeHGlobal(pInfoFichier);
        }
    }
}
