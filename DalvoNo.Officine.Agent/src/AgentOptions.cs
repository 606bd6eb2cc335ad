namespace DalvoNo.Officine.Agent;

public class AgentOptions
{
    public const string Section = "Agent";

    /// <summary>Le portail hôte : il fait tourner l'Hub auquel cet agent se raccorde, et le service d'appairage.</summary>
    public string PortalUrl { get; set; } = "https://portail.example";

    /// <summary>
    /// Empty by default; expected to come from the Agent configuration section.
    /// </summary>
    public string MachineId { get; set; } = string.Empty;

    public string NomPc { get; set; } = Environment.MachineName;

    public string? ConnectionString { get; set; }

    /// <summary>Où l'<c>AgentKey</c> obtenue à l'appairage est conservée (machine-scope, voir AgentKeyStore).</summary>
    public string CheminCle { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DalvoNo", "agent.key");

    /// <summary>
    /// The leading slash replaces any path in PortalUrl, so only its scheme, host and port are
    /// kept.
    /// </summary>
    public Uri HubUri => new(new Uri(PortalUrl), "/hubs/officine");

    public Uri AuthUri => new(new Uri(PortalUrl), "/api/agent/v1/auth");

    /// <summary>Le portail sert la configuration de l'agent sur <c>/api/agent/v1/config</c>.</summary>
    public Uri ConfigUri => new(new Uri(PortalUrl), "/api/agent/v1/config?envoiParPortail=true");

    public Uri RegisterUri => new(new Uri(PortalUrl), "/api/agent/v1/register");

    public Uri LoginUri => new(new Uri(PortalUrl), "/api/auth/login");
}
