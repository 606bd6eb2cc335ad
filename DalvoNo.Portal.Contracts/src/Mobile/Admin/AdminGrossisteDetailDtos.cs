namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>Fiche complète d'un grossiste (<c>GET /api/admin/grossistes/{id}</c>).</summary>
public record AdminGrossisteDetailDto(
    int Id,
    string Nom,
    string NomNormalise,
    string? RC,
    string? NIF,
    string? Telephone,
    string? Email,
    string? Contact,
    string? Adresse,
    string? Wilayas,
    string? WilayasLibelle,
    bool Actif,
    DateTime? SuspenduJusquAuUtc,
    string? MotifSuspension,
    bool AutoriseVitrine,
    int OffresEnCours,
    AdminAccordVitrineDto? Accord,
    IReadOnlyList<AdminAccordVitrineDto> Historique,
    IReadOnlyList<AdminCompteGrossisteDto> Comptes,
    string VersionContrat,
    IReadOnlyList<AdminClauseVitrineDto> Clauses);

/// <summary>Corps de <c>POST /api/admin/grossistes/{id}/suspendre</c>.</summary>
public record AdminSuspendreGrossisteRequest(int Jours, string Motif);

/// <summary>Corps de <c>POST /api/admin/grossistes/{id}/accord-vitrine</c>.</summary>
public record AdminAccordVitrineRequest(
    string SignataireNom,
    string? SignataireQualite,
    string? PieceReference,
    bool TexteLu);

/// <summary>Corps de <c>POST /api/admin/grossistes/{id}/revoquer-vitrine</c>.</summary>
public record AdminRevoquerVitrineRequest(string? Motif, bool Confirme);
