using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using DalvoNo.Officine.Agent;
using DalvoNo.Officine.Agent.Services;

namespace OfficineAgent.Tests;

/// <summary>
/// The portal seen by the agent's HTTP clients, answered in process: each request is recorded and
/// answered by <see cref="Repondre"/> (path → status and JSON body). The agent's key is written
/// with its own <see cref="AgentKeyStore"/> (machine-bound here, DPAPI on Windows).
/// </summary>
internal sealed class PortailFactice : HttpMessageHandler, IHttpClientFactory
{
    public Func<HttpRequestMessage, string, (HttpStatusCode Code, string Json)> Repondre { get; set; } =
        (_, _) => (HttpStatusCode.NotFound, "{}");
    public List<(string Chemin, string Corps)> Recues { get; } = [];

    public IOptions<AgentOptions> Options { get; }

    public PortailFactice()
    {
        Options = Microsoft.Extensions.Options.Options.Create(new AgentOptions
        {
            PortalUrl = "http://portail.test",
            MachineId = "poste-test",
            CheminCle = Path.Combine(Path.GetTempPath(), "agent-" + Guid.NewGuid().ToString("N"), "agent.key"),
        });
        new AgentKeyStore(Options, NullLogger<AgentKeyStore>.Instance).Ecrire("cle-agent");
    }

    public PortalAuthClient Auth => new(new HttpClient(this), Options, new AgentKeyStore(Options, NullLogger<AgentKeyStore>.Instance),
        NullLogger<PortalAuthClient>.Instance);

    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var corps = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        var chemin = request.RequestUri!.AbsolutePath;
        Recues.Add((chemin, corps));
        var (code, json) = chemin == "/api/agent/v1/auth"
            ? (HttpStatusCode.OK, "{\"accessToken\":\"jeton\",\"expiresInSeconds\":3600,\"pharmacieId\":\"" + Guid.Empty + "\",\"nomOfficine\":\"Officine\"}")
            : Repondre(request, corps);
        return new HttpResponseMessage(code) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }
}
