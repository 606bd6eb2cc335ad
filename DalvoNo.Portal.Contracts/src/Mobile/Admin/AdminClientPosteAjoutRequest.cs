/*
 * Positional record pairing two strings, NomPc and MachineId, with value equality.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

public record AdminClientPosteAjoutRequest(string NomPc, string MachineId);
