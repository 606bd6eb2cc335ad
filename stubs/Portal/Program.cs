// Stand-in for the DalvoNo portal, which can't be had here. It does the portal's side for the
// officine agent (DalvoNo.Officine.Agent), with one pharmacist account and everything in memory:
//   POST /api/auth/login                LoginRequest -> LoginResponse (user token), 401 on bad credentials
//   POST /api/agent/v1/register         Bearer user token, AgentRegisterRequest -> AgentRegisterResponse (new AgentKey)
//   POST /api/agent/v1/auth             AgentAuthRequest -> AgentAuthResponse (agent token), 401 on unknown machine/key
//   GET  /api/agent/v1/config           Bearer agent token -> AgentConfigResponse (telegramBotToken from its config)
//   POST /api/agent/v1/reponses/{id}    Bearer agent token, text/plain body: a large reply, joined to its Repondre
//   POST /api/agent/v1/events           Bearer agent token, EvenementPush: printed
//   hub  /hubs/officine                 Bearer agent token; sends Executer(AgentRequest), prints each Repondre(AgentResponse)
//   and the routes of the agent's background services (exchanges, online shop, snapshots): see ServicesAgent.cs
// Errors are ApiErreur bodies. Tokens are random, live one hour and are checked on every call.
// No licence route is served (the agent calls none). The AI proxy (/api/agent/v1/ia/*) and the Telegram
// relay (/api/agent/v1/telegram/envoyer) are not served: they answer 404, which the agent treats as
// "portal without this service".
// Start:  dotnet run --project stubs/Portal -- --urls http://127.0.0.1:5090 --email pharmacien@officine.test --password secret
//         [--officine "Pharmacie X"] [--telegramBotToken T] [--employe -1] [--executer ping --payload {}]
// Then type on its console: a method and its JSON payload ("ping", "stats.ventes {\"du\":\"2026-01-01\"}"),
// "employe N" / "employe aucun" to set the EmployeId sent, "agents" to list the connected agents.
using System.Text.Json.Serialization;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Notifications;
using Microsoft.AspNetCore.Http.Features;
using Portal;

var builder = WebApplication.CreateBuilder(args);
var email = builder.Configuration["email"];
var motDePasse = builder.Configuration["password"];
if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(motDePasse))
{
    Console.Error.WriteLine("Portal stand-in: give the pharmacist account with --email ADDRESS --password SECRET.");
    return 2;
}
var etat = new PortalEtat(email.Trim(), motDePasse, builder.Configuration["officine"] ?? "Officine");
builder.Services.AddSingleton(etat);
builder.Services.AddSingleton<Pupitre>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<Pupitre>());
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
// The portal's inline limit for a hub message; the agent sends larger replies out of band.
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 512 * 1024);
var app = builder.Build();

IResult Refus(int code, string raison, string? message = null) =>
    Results.Json(new ApiErreur(raison, message), statusCode: code);

app.MapPost("/api/auth/login", (LoginRequest requete) =>
{
    if (!etat.VerifierIdentifiants(requete.Email, requete.Password))
        return Refus(401, "identifiants_invalides", "E-mail ou mot de passe incorrect.");
    return Results.Ok(new LoginResponse(etat.EmettreJeton(TypeJeton.Utilisateur, etat.Email), PortalEtat.DureeJetonSecondes));
});

app.MapPost("/api/agent/v1/register", (HttpContext http, AgentRegisterRequest requete) =>
{
    if (etat.VerifierJeton(Porteur.Lire(http), TypeJeton.Utilisateur) is null)
        return Refus(401, "session_invalide");
    if (string.IsNullOrWhiteSpace(requete.MachineId))
        return Refus(400, "machine_id_requis", "L'agent n'a pas envoyé d'identifiant de machine.");
    var cle = etat.Enroler(requete.MachineId, requete.NomPc);
    Console.WriteLine($"Agent enrôlé : poste {requete.NomPc} (machine {requete.MachineId}, version {requete.AgentVersion}).");
    return Results.Ok(new AgentRegisterResponse(cle, etat.PharmacieId, etat.NomOfficine));
});

app.MapPost("/api/agent/v1/auth", (AgentAuthRequest requete) =>
{
    var agent = etat.Authentifier(requete.MachineId, requete.AgentKey);
    if (agent is null)
        return Refus(401, "cle_invalide", "Agent inconnu ou clé révoquée.");
    return Results.Ok(new AgentAuthResponse(etat.EmettreJeton(TypeJeton.Agent, agent.MachineId),
        PortalEtat.DureeJetonSecondes, agent.PharmacieId, agent.NomOfficine));
});

var agentV1 = app.MapGroup("/api/agent/v1").AddEndpointFilter(async (ctx, next) =>
    etat.VerifierJeton(Porteur.Lire(ctx.HttpContext), TypeJeton.Agent) is null
        ? Refus(401, "jeton_invalide")
        : await next(ctx));

agentV1.MapGet("/config", (IConfiguration config) =>
    Results.Ok(new AgentConfigResponse(config["telegramBotToken"])));

agentV1.MapPost("/reponses/{correlationId:guid}", async (HttpContext http, Guid correlationId) =>
{
    var taille = http.Features.Get<IHttpMaxRequestBodySizeFeature>();
    if (taille is { IsReadOnly: false }) taille.MaxRequestBodySize = ReponsesVolumineuses.MaxOctets;
    using var lecteur = new StreamReader(http.Request.Body);
    etat.DeposerReponse(correlationId, await lecteur.ReadToEndAsync(http.RequestAborted));
    return Results.NoContent();
});

agentV1.MapPost("/events", (EvenementPush evenement) =>
{
    Console.WriteLine($"Événement {evenement.Type} ({evenement.CleUnicite}, {evenement.SurvenuLeUtc:O}) : {evenement.DonneesJson}");
    return Results.NoContent();
});

agentV1.MapServicesAgent(app, etat);

// The hub's negotiate and connect requests carry the agent token (header, or access_token for WebSockets).
app.UseWhen(http => http.Request.Path.StartsWithSegments("/hubs/officine"), branche => branche.Use(async (http, next) =>
{
    if (etat.VerifierJeton(Porteur.Lire(http), TypeJeton.Agent) is null)
    {
        http.Response.StatusCode = 401;
        return;
    }
    await next(http);
}));
app.MapHub<OfficineHub>("/hubs/officine");

app.Run();
return 0;

static class Porteur
{
    /// <summary>The bearer token of a request: Authorization header, else the access_token query SignalR uses.</summary>
    public static string? Lire(HttpContext http)
    {
        var entete = http.Request.Headers.Authorization.ToString();
        if (entete.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return entete["Bearer ".Length..].Trim();
        var requete = http.Request.Query["access_token"].ToString();
        return string.IsNullOrEmpty(requete) ? null : requete;
    }
}
