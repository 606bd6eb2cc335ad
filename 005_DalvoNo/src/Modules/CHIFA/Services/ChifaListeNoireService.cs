namespace DalvoNo.Modules.CHIFA.Services;

/// <summary>
/// Result of a blacklist check; Verifie separates "not checked" from "checked and clear".
/// </summary>
public class ChifaListeNoireResult
{
    public bool Verifie { get; set; }
    public bool EnListeNoire { get; set; }
    public string? Motif { get; set; }
}

public static class ChifaListeNoireService
{
}
