/*
 * Gives the running assembly's version as text, or "0.0.0" if it has none.
 */
using System.Reflection;

namespace DalvoNo.Officine.Agent;

public static class AgentVersion
{
    public static string Actuelle { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
}
