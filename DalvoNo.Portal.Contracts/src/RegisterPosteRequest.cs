namespace DalvoNo.Portal.Contracts;

/// <summary>Corps de POST /api/postes/register.</summary>
public record RegisterPosteRequest(
    string MachineId,
    string NomPc,
    string AppVersion);
