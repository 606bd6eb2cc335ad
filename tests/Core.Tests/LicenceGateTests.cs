/*
 * Checks that the licence gate refuses a licence file that is well formed but signed with a key
 * generated in the test, and that it also refuses when no file exists. The file is a SignedLicense
 * serialized to XML. It carries the JSON licence data and an RSA SHA-256 PKCS#1 signature, both in
 * Base64.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Serialization;
using DalvoNo.Core.Licensing;
using DalvoNo.Licensing;

namespace Core.Tests;

public class LicenceGateTests
{
    [Fact]
    public async Task A_licence_not_signed_with_the_publisher_key_is_refused_and_the_gate_stays_closed()
    {
        // Well formed, perpetual, every feature on: only the signature is wrong (own key).
        using var cle = RSA.Create(2048);
        var donnees = JsonSerializer.SerializeToUtf8Bytes(new LicenseData
        {
            LicenseeName = "Officine",
            ExpirationDate = new DateTime(2099, 12, 31),
            Features = new() { ["employes"] = "oui" },
        });
        var signee = new SignedLicense
        {
            LicenseDataB64 = Convert.ToBase64String(donnees),
            SignatureB64 = Convert.ToBase64String(cle.SignData(donnees, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        };
        // The file is written as license.xml in the test's base directory. The finally block
        // deletes it, so the no-file check below starts without it.
        var chemin = Path.Combine(AppContext.BaseDirectory, "license.xml");
        using (var flux = File.Create(chemin))
        {
            new XmlSerializer(typeof(SignedLicense)).Serialize(flux, signee);
        }

        try
        {
            // Revalidation fails, no licence is loaded, and the gate stays closed.
            Assert.False(await LicenceFeatures.RevaliderAsync());
            Assert.False(LicenceFeatures.EstChargee);
            Assert.False(PorteLicence.EstOuverte);
        }
        finally
        {
            File.Delete(chemin);
        }

        // No file at all: refused as well.
        Assert.False(await LicenceFeatures.RevaliderAsync());
    }
}
