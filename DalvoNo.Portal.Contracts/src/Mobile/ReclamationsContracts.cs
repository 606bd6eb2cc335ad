namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Portée d'une réclamation sur une entrée marchandise.</summary>
public enum PorteeReclamation
{
    /// <summary>Toute la marchandise de l'entrée.</summary>
    Entree,
    /// <summary>Une seule ligne de l'entrée.</summary>
    Ligne,
}

/// <summary>
/// Une réclamation fournisseur telle que listée sur l'interface.
/// </summary>
public record ReclamationDto(
    int EntreeId,
    long? LigneId,
    PorteeReclamation Portee,
    DateTime DateEntree,
    string? Numero,
    string? Fournisseur,
    string? Reclamation,
    decimal? QteReclamation,
    string? Detail,
    bool EstReglee);
