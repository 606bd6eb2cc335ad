/*
 * Keeps a string-to-string map of named values in one file, encrypted with Windows DPAPI for the
 * current user account. Every public method reloads and decrypts the whole file through LoadRaw,
 * and writers re-encrypt and rewrite it through SaveRaw, so nothing is cached between calls. A
 * static constructor runs once, before the class is first used, and copies an older file from the
 * working directory to the per-user application-data location.
 */
using System.Text.Json;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace DalvoNo.AI.Services;

public class SecureConfigService
{
    private static readonly string CheminParDefaut = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DalvoNo",
        "secrets.dat");

    private readonly string SecretsFilePath;
    private const string LegacySecretsFilePath = "secrets.dat";

    public SecureConfigService() : this(CheminParDefaut)
    {
    }

    internal SecureConfigService(string cheminFichier)
    {
        SecretsFilePath = cheminFichier;
    }

    static SecureConfigService()
    {
        try
        {
            // The copy happens only when the new file is absent, and any failure is swallowed so
            // the class still loads.
            if (!File.Exists(CheminParDefaut) && File.Exists(LegacySecretsFilePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CheminParDefaut)!);
                File.Copy(LegacySecretsFilePath, CheminParDefaut, overwrite: false);
            }
        }
        catch { }
    }

    public void StoreSecret(string key, string value)
    {
        var secrets = LoadRaw();
        secrets[key] = value;
        SaveRaw(secrets);
    }

    public string GetSecret(string key)
    {
        var secrets = LoadRaw();

        // A missing key throws KeyNotFoundException rather than returning null, and this includes
        // the case where no file exists yet.
        if (!secrets.TryGetValue(key, out var value))
            throw new KeyNotFoundException($"Secret '{key}' introuvable.");

        return value;
    }

    public bool HasSecret(string key)
    {
        var secrets = LoadRaw();
        return secrets.ContainsKey(key);
    }

    public void DeleteSecret(string key)
    {
        var secrets = LoadRaw();
        if (secrets.Remove(key))
            SaveRaw(secrets);
    }


    private Dictionary<string, string> LoadRaw()
    {
        if (!File.Exists(SecretsFilePath))
            return new Dictionary<string, string>();

        var protectedBytes = File.ReadAllBytes(SecretsFilePath);
        // Protect and Unprotect must use the same entropy and user; a file written under another
        // Windows account cannot be decrypted here.
        var jsonBytes = ProtectedData.Unprotect(protectedBytes, GetEntropy(), DataProtectionScope.CurrentUser);
        var json = Encoding.UTF8.GetString(jsonBytes);

        return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
               ?? new Dictionary<string, string>();
    }

    private void SaveRaw(Dictionary<string, string> secrets)
    {
        var json = JsonSerializer.Serialize(secrets);
        var plainBytes = Encoding.UTF8.GetBytes(json);
        var protectedBytes = ProtectedData.Protect(plainBytes, GetEntropy(), DataProtectionScope.CurrentUser);

        Directory.CreateDirectory(Path.GetDirectoryName(SecretsFilePath)!);
        File.WriteAllBytes(SecretsFilePath, protectedBytes);
    }

    private static byte[] GetEntropy()
        => Encoding.UTF8.GetBytes("DalvoNo.AI.v1.{B3F2-9A1C}");
}
