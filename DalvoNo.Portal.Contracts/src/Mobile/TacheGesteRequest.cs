namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Corps d'une demande de geste sur une tâche (cf. <see cref="TachesGestes"/>) : la tâche visée,
/// le geste, et les paramètres optionnels utiles selon le geste (texte, étape cochée ou non,
/// destinataire, dates de programmation et d'échéance).
/// </summary>
public record TacheGesteRequest(
    Guid TacheId,
    string Geste,
    string? Texte = null,
    int? EtapeId = null,
    bool? Coche = null,
    string? Destinataire = null,
    DateTime? ProgrammeeLe = null,
    DateTime? Echeance = null);
