namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Signalement terrain : le formulaire (titre/description),
/// la pharmacie, la telemetrie utile (diagnostics collectes a l envoi et version de
/// l app), et les pieces jointes. Les diagnostics sont renvoyes bruts (cle/valeur),
/// le portail les affiche sans les reinterpreter.
/// </summary>
public record AdminSignalementDetailDto(
    Guid Id,
    Guid PharmacieId,
    string? Pharmacie,
    AdminSignalementKind Kind,
    AdminSignalementStatut Statut,
    string Titre,
    string Description,
    string AppVersion,
    DateTime CreeLeClient,
    DateTime RecuLeUtc,
    DateTime? ResoluLeUtc,
    string? NoteAdmin,
    IReadOnlyDictionary<string, string> Diagnostics,
    IReadOnlyList<AdminSignalementPieceDto> Pieces);

/// <summary>Une piece jointe (detail) d un signalement. Fichier servi via
/// GET /api/admin/signalements/{id}/pieces/{pieceId}/fichier.</summary>
public record AdminSignalementPieceDto(
    Guid Id,
    AdminSignalementPieceKind Kind,
    string NomFichier,
    string ContentType,
    long TailleOctets);
