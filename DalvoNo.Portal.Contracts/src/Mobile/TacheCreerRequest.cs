namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Corps de la création d'une tâche depuis le mobile (titulaire) : titre, consigne,
/// destinataire, dates, priorité, validation par le titulaire, preuve exigée et étapes.
/// </summary>
public record TacheCreerRequest(
    string Titre,
    string Consigne,
    string Destinataire,
    DateTime? ProgrammeeLe,
    DateTime? Echeance,
    int Priorite,
    bool ValidationAdmin,
    string? PreuveExigee,
    IReadOnlyList<string> Etapes);
