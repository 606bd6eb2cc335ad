namespace DalvoNo.Portal.Contracts.Agent;

/// <summary>
/// Conventions de l'enveloppe de commande V2. Le code d'état local du protocole est <see cref="AgentStatus"/>.
/// </summary>
public static class EnveloppeConventions
{
    /// <summary>
    /// EmployeId sentinelle : un jeton de session admin — le chemin LAN admin est un admin LOCAL
    /// authentifié (PIN de poste).
    /// </summary>
    public const long EmployeSessionAdmin = -1;
}

/// <summary>Statuts renvoyés par le serveur agent.</summary>
public static class AgentStatus
{
    /// <summary>
    /// These strings travel on the wire as the status field, so renaming a value breaks agents
    /// already deployed.
    /// </summary>
    public const string Ok = "Ok";
    public const string Error = "Error";

    /// <summary>Portée hors compte (jeton invalide, poste non actif, appelant LAN non admin…).</summary>
    public const string Denied = "Denied";

    /// <summary>Action non encore servie par le protocole (jalon V2 en cours).</summary>
    public const string Unsupported = "Unsupported";
}

/// <summary>
/// Clients compare their own expected version with this value to know which handlers they can rely
/// on.
/// </summary>
public static class AgentSchema
{
    /// <summary>
    /// Version de schéma implémentée. Un handler absent renvoie Unsupported, pour distinguer
    /// « jalon V2 en cours » de « erreur serveur ».
    /// v1 = ping, dashboard (jour + mois), alertes.
    /// </summary>
    public const int Actuel = 1;
}

/// <summary>Clés des snapshots servis par l'admin local.</summary>
public static class SnapshotKinds
{
    /// <summary>
    /// Snapshot keys are matched as exact strings, so the "dashboard:" prefix and the suffix must
    /// stay as written.
    /// </summary>
    public const string DashboardJour = "dashboard:jour";
    public const string DashboardMois = "dashboard:mois";
    public const string Alertes = "alertes";
}
