namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Filtre de la liste des blocages de vente actifs (mobile, rayon Vente).</summary>
public record BlocagesVenteListRequest(string? Recherche = null);

/// <summary>Un blocage actif, pour l'affichage mobile.</summary>
public record BlocageVenteDto(
    int           Id,
    bool          SurLot,
    Guid          ProduitId,
    string        Produit,
    int?          LigneEntreeId,
    string?       CodeBarre,
    string?       Lot,
    decimal?      Seuil,
    decimal       Stock,
    decimal       Disponible,
    string?       Motif,
    DateTime      CreeLe,
    DateTime?     ModifieLe);

/// <summary>Demande de création de blocage : produit entier (lot = null) ou lot/entrée précis.</summary>
public record BlocageVenteRequest(
    Guid?   ProduitId,
    int?    LigneEntreeId,
    decimal? Seuil,
    string? Motif);

/// <summary>Demande de levée d'un blocage.</summary>
public record BlocageVenteLeverRequest(int Id);
