using System.Diagnostics;
using System.IO;

namespace DalvoNo.Infrastructure.Agent;

/// <summary>
/// Enrôlement de l'agent livré avec le programme auprès du portail : l'agent lancé avec
/// « --enroler » lit l'email puis le mot de passe sur son entrée standard.
/// </summary>
public static class AgentEnrolmentService
{
    public sealed record Resultat(bool Succes, string Message);

    private static string ExeAgent => Path.Combine(AppContext.BaseDirectory,
        OperatingSystem.IsWindows() ? "DalvoNo.Officine.Agent.exe" : "DalvoNo.Officine.Agent");

    public static bool EstDisponible() => File.Exists(ExeAgent);

    public static async Task<Resultat> EnrolerAsync(string? email, string? motDePasse)
    {
        using var p = Process.Start(new ProcessStartInfo(ExeAgent, "--enroler")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        })!;
        var sortie = p.StandardOutput.ReadToEndAsync();
        var erreur = p.StandardError.ReadToEndAsync();
        await p.StandardInput.WriteLineAsync(email ?? "");
        await p.StandardInput.WriteLineAsync(motDePasse ?? "");
        p.StandardInput.Close();
        await p.WaitForExitAsync();
        static string? Derniere(string s) => s.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        var message = (p.ExitCode == 0 ? null : Derniere(await erreur)) ?? Derniere(await sortie) ?? "";
        return new Resultat(p.ExitCode == 0, message);
    }
}
