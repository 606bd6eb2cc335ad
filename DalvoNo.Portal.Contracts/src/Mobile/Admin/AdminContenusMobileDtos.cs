namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>Demande d’envoi d’un message aux applications installées.</summary>
public record AdminNotificationsEnvoiDto(string Message, IReadOnlyList<string>? Destinataires);

/// <summary>Annonce du fil d’actualité soumis à un admin.</summary>
public record AdminAnnonceDto(int Id, string Titre, string Contenu, bool EstImportante, bool EstPubliee, int Ordre, DateTime CreeLeUtc);

/// <summary>Création ou mise à jour d’une annonce.</summary>
public record AdminAnnonceRequest(string Titre, string Contenu, bool EstImportante, int Ordre);

/// <summary>Publie ou retire du fil une annonce existante.</summary>
public record AdminAnnoncePublicationRequest(bool Publiee);

/// <summary>Vidéo d’une zone de contenu mobile, vue par un admin.</summary>
public record AdminVideoDto(
    int Id,
    string Titre,
    string? Description,
    AdminZoneContenu Zone,
    AdminVideoSource Source,
    string? YoutubeId,
    string? ContentType,
    int DisplayOrder,
    bool EstPubliee,
    System.DateTime CreeLeUtc,
    string? CheminMedia);
