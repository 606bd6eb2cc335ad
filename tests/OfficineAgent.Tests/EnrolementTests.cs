/*
 * Checks that enrolling against PortailFactice logs in, registers with the session token and
 * stores the returned agent key so that only the same machine can read it back.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using DalvoNo.Officine.Agent;
using DalvoNo.Officine.Agent.Services;

namespace OfficineAgent.Tests;

public class EnrolementTests
{
    [Fact]
    public async Task L_enrolement_garde_la_cle_du_portail_liee_a_la_machine()
    {
        var portail = new PortailFactice();
        // Register succeeds only when the bearer parameter is the token returned by login, so
        // enrolment fails if it skips login or sends register first.
        portail.Repondre = (requete, _) => requete.RequestUri!.AbsolutePath switch
        {
            "/api/auth/login" => (HttpStatusCode.OK, "{\"accessToken\":\"session\",\"expiresInSeconds\":600}"),
            "/api/agent/v1/register" when requete.Headers.Authorization?.Parameter == "session" =>
                (HttpStatusCode.OK, "{\"agentKey\":\"cle-neuve\",\"pharmacieId\":\"" + Guid.NewGuid() + "\",\"nomOfficine\":\"Officine\"}"),
            _ => (HttpStatusCode.Unauthorized, "{\"raison\":\"session_invalide\"}"),
        };

        Assert.True(await portail.Auth.EnrolerAsync("pharmacien@officine.test", "secret", CancellationToken.None));

        var options = portail.Options.Value;
        Assert.Equal("cle-neuve", new AgentKeyStore(portail.Options, NullLogger<AgentKeyStore>.Instance).Lire());
        // The key file, read as raw bytes, must not hold the key as plain text.
        Assert.DoesNotContain("cle-neuve", Encoding.Latin1.GetString(File.ReadAllBytes(options.CheminCle)));
        // Another machine reading the same file gets no key (it must enrol itself).
        var ailleurs = Options.Create(new AgentOptions { MachineId = "autre-poste", CheminCle = options.CheminCle });
        Assert.Null(new AgentKeyStore(ailleurs, NullLogger<AgentKeyStore>.Instance).Lire());
    }
}
