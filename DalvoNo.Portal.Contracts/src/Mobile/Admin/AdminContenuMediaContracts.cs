/*
 * Immutable records describe admin-managed media content: video and document additions with a zone
 * and display order, document listings with file metadata, and version notes written in Markdown
 * with a publication date.
 */
using System;

namespace DalvoNo.Portal.Contracts.Mobile.Admin;

public record AdminVideoAjoutRequest(
    string Titre,
    string? Description,
    AdminZoneContenu Zone,
    int DisplayOrder,
    string YoutubeUrl
);

public record AdminDocumentDto(
    int Id,
    string Titre,
    AdminZoneContenu Zone,
    string NomFichierOriginal,
    string ContentType,
    long TailleOctets,
    int DisplayOrder,
    bool EstPublie,
    DateTime CreeLeUtc,
    string? CheminMedia
);

/// <summary>
/// Holds only title, zone and order; no file content or file metadata travels in this record.
/// </summary>
public record AdminDocumentAjoutRequest(
    string Titre,
    AdminZoneContenu Zone,
    int DisplayOrder
);

public record AdminNoteVersionDto(
    int Id,
    string Version,
    DateTime DatePublication,
    string ContenuMarkdown,
    bool EstPubliee
);

public record AdminNoteVersionRequest(
    string Version,
    DateTime DatePublication,
    string ContenuMarkdown
);
