// Stand-in for the DalvoNo portal (see Program.cs): the console that plays the mobile app's part. Each
// line typed (or the --executer/--payload pair of the command line, sent once the first agent connects)
// becomes an Executer(AgentRequest) to the connected agents; each Repondre is printed.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using DalvoNo.Portal.Contracts.Agent;
using Microsoft.AspNetCore.SignalR;

namespace Portal;

public sealed class Pupitre(IHubContext<OfficineHub> hub, IConfiguration config, ILogger<Pupitre> logger) : BackgroundService
{
    private readonly ConcurrentDictionary<Guid, string> envoyees = new();
    private long? employeId = LireEmploye(config["employe"]);
    private int appelInitialFait;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Console.WriteLine("Pupitre : « méthode [json] », « employe N|aucun », « agents ».");
        while (!stoppingToken.IsCancellationRequested)
        {
            var ligne = await Console.In.ReadLineAsync(stoppingToken);
            if (ligne is null) return; // console closed: the server keeps running
            ligne = ligne.Trim();
            if (ligne.Length == 0) continue;
            try { await TraiterAsync(ligne); }
            catch (Exception ex) { logger.LogWarning(ex, "Commande « {Ligne} » non envoyée.", ligne); }
        }
    }

    private async Task TraiterAsync(string ligne)
    {
        var espace = ligne.IndexOf(' ');
        var methode = espace < 0 ? ligne : ligne[..espace];
        var reste = espace < 0 ? "" : ligne[(espace + 1)..].Trim();
        switch (methode.ToLowerInvariant())
        {
            case "agents":
                foreach (var a in OfficineHub.Connectes.Values)
                    Console.WriteLine($"  {a.NomPc} — {a.NomOfficine} (machine {a.MachineId})");
                if (OfficineHub.Connectes.IsEmpty) Console.WriteLine("  aucun agent connecté");
                return;
            case "employe":
                employeId = LireEmploye(reste);
                Console.WriteLine("EmployeId : " + (employeId?.ToString(CultureInfo.InvariantCulture) ?? "aucun"));
                return;
        }
        await EnvoyerAsync(methode, reste.Length == 0 ? "{}" : reste);
    }

    /// <summary>Called by the hub on each connection: the command line's request goes to the first agent.</summary>
    public void AgentConnecte()
    {
        var methode = config["executer"];
        if (methode is null || Interlocked.Exchange(ref appelInitialFait, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try { await EnvoyerAsync(methode, config["payload"] ?? "{}"); }
            catch (Exception ex) { logger.LogWarning(ex, "Requête de la ligne de commande non envoyée."); }
        });
    }

    private async Task EnvoyerAsync(string methode, string payload)
    {
        try { using var _ = JsonDocument.Parse(payload); }
        catch (JsonException ex)
        {
            Console.WriteLine($"JSON illisible ({ex.Message}) : rien n'est envoyé.");
            return;
        }
        if (OfficineHub.Connectes.IsEmpty)
        {
            Console.WriteLine("Aucun agent connecté : rien n'est envoyé.");
            return;
        }
        // Each call is a new operation: its OperationId is fresh, so the agent never replays an earlier result.
        var requete = new AgentRequest(Guid.NewGuid(), methode, 1, payload, employeId, null, Guid.NewGuid().ToString("N"));
        envoyees[requete.CorrelationId] = methode;
        await hub.Clients.All.SendAsync("Executer", requete);
        Console.WriteLine($"→ {methode} ({requete.CorrelationId})");
    }

    public void Afficher(AgentResponse reponse, string? payload)
    {
        var methode = envoyees.TryRemove(reponse.CorrelationId, out var m) ? m : "?";
        Console.WriteLine($"← {methode} ({reponse.CorrelationId}) {reponse.Status}"
                          + (reponse.ErrorCode is null ? "" : "/" + reponse.ErrorCode)
                          + (reponse.PayloadHorsBande ? " [hors bande" + (payload is null ? ", dépôt absent]" : "]") : "")
                          + (reponse.AgentVersion is null ? "" : $" agent {reponse.AgentVersion}"));
        if (payload is not null) Console.WriteLine(payload);
    }

    private static long? LireEmploye(string? valeur) =>
        long.TryParse(valeur, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var id) ? id : null;
}
