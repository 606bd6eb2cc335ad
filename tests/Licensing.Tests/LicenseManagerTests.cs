/*
 * Runs LicenseManager's validation on licence files that the test signs itself. WriteLicence
 * serializes LicenseData to JSON and signs those bytes with the test's RSA key. It stores payload
 * and signature as base64 in an XML SignedLicense file, which Validate checks with the matching
 * public key. Machine id, network time and last-seen timestamp come from small stubs. Each
 * expected status therefore depends only on what a test passes: valid, bad signature, other
 * machine, expired, clock rolled back or missing file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Serialization;
using DalvoNo.Licensing;
using DalvoNo.Licensing.Services;

namespace Licensing.Tests;

public class LicenseManagerTests
{
    /// <summary>
    /// Stubs: the machine id is fixed per test, network time is never available, and the last
    /// trusted timestamp is whatever the test passes, with saving ignored.
    /// </summary>
    private sealed class FixedMachine(string id) : IHardwareIdProvider { public string GetHardwareId() => id; }
    private sealed class Offline : ITimeService { public Task<DateTime?> GetNetworkTimeAsync() => Task.FromResult<DateTime?>(null); }
    private sealed class LastSeen(DateTime? at) : ISecureTimestampManager
    {
        public DateTime? ReadAndVerifyTimestamp(string hardwareId) => at;
        public void SaveTimestamp(DateTime timestampToSave, string hardwareId) { }
    }

    // A key pair made by the test itself: it signs a licence the way the issuer does, so that
    // LicenseManager can be checked on a file it would accept, then on changed copies of it.
    private static readonly RSA Key = RSA.Create(2048);

    private static string WriteLicence(LicenseData data, Func<SignedLicense, SignedLicense>? change = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(data);
        var signed = new SignedLicense
        {
            LicenseDataB64 = Convert.ToBase64String(bytes),
            SignatureB64 = Convert.ToBase64String(Key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        };
        // The change runs after signing, so an edited payload keeps the signature made for the
        // original bytes.
        if (change != null) signed = change(signed);
        var path = Path.Combine(Path.GetTempPath(), $"dalvono-{Guid.NewGuid():N}.license");
        using var fs = File.Create(path);
        new XmlSerializer(typeof(SignedLicense)).Serialize(fs, signed);
        return path;
    }

    /// <summary>
    /// The licence holds the name hashed through HardwareIdHelper, while Validate gives
    /// FixedMachine the plain name; the tests expect a match for "PC-1" and MachineMismatch for
    /// "PC-2".
    /// </summary>
    private static LicenseData For(string machine, DateTime expires) => new()
    {
        LicenseeName = "Officine Test",
        HardwareId = HardwareIdHelper.GetHashedString(machine),
        ExpirationDate = expires,
    };

    private static Task<LicenseValidationResult> Validate(string path, string machine = "PC-1", DateTime? lastSeen = null) =>
        new LicenseManager(new FixedMachine(machine), new Offline(), new LastSeen(lastSeen))
            .ValidateLicenseAsync(path, Key.ToXmlString(false));

    [Fact]
    public async Task Accepts_a_signed_licence_for_this_machine_and_refuses_a_tampered_copy()
    {
        var data = For("PC-1", DateTime.UtcNow.AddYears(1));
        Assert.Equal(ValidationStatus.Valid, (await Validate(WriteLicence(data))).Status);

        var tampered = WriteLicence(data, s =>
        {
            var forged = For("PC-1", DateTime.MaxValue);
            forged.LicenseeName = "Autre";
            s.LicenseDataB64 = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(forged));
            return s;
        });
        var result = await Validate(tampered);
        Assert.Equal(ValidationStatus.InvalidSignature, result.Status);
        Assert.Null(result.LicenseData);
    }

    [Fact]
    public async Task Refuses_another_machine_an_expired_licence_and_a_rolled_back_clock()
    {
        Assert.Equal(ValidationStatus.MachineMismatch,
            (await Validate(WriteLicence(For("PC-1", DateTime.UtcNow.AddYears(1))), machine: "PC-2")).Status);
        Assert.Equal(ValidationStatus.Expired,
            (await Validate(WriteLicence(For("PC-1", DateTime.UtcNow.AddDays(-1))))).Status);
        // A last-seen time three days ahead of now makes the current clock look rolled back, so
        // ClockTampered is expected although the licence has a year left.
        Assert.Equal(ValidationStatus.ClockTampered,
            (await Validate(WriteLicence(For("PC-1", DateTime.UtcNow.AddYears(1))), lastSeen: DateTime.UtcNow.AddDays(3))).Status);
        Assert.Equal(ValidationStatus.FileNotFound, (await Validate("/nonexistent.license")).Status);
    }
}
