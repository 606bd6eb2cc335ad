namespace DalvoNo.Portal.Contracts;

/// <summary>Corps de POST /api/auth/login.</summary>
public record LoginRequest(string Email, string Password);
