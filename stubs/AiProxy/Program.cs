// Stand-in for the DalvoNo AI proxy that GeminiProxyAIService posts to ({url}/api/gemini, Bearer token,
// multipart: a "request" JSON field {prompt, operation, ...} and "image" parts). It answers {"text": "..."}.
// Start: dotnet run --project stubs/AiProxy -- --urls http://127.0.0.1:5095 [--token ia]
// and configure the program with FirstRunService.Configure("http://127.0.0.1:5095", "ia").
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var jeton = app.Configuration["token"] ?? "ia";

app.MapPost("/api/gemini", async (HttpRequest req) =>
{
    if (req.Headers.Authorization.ToString() != "Bearer " + jeton) return Results.Unauthorized();
    var form = await req.ReadFormAsync();
    var demande = JsonDocument.Parse(form["request"].ToString()).RootElement;
    var prompt = demande.GetProperty("prompt").GetString() ?? "";
    return Results.Json(new { text = AiProxy.Reponses.Repondre(prompt, form.Files.Count) });
});

app.Run();
