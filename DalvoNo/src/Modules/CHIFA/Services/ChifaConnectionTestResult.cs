/*
 * Immutable result with a success flag, a message that defaults to empty, and an optional
 * Parametre.
 */
using Npgsql;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Services;

public sealed class ChifaConnectionTestResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public Parametre? Parametre { get; init; }
}
