namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Une tâche programmée, avec son statut, sa progression et son destinataire.</summary>
public record TacheDto(
    Guid Id,
    string Type,
    string TypeLibelle,
    string Icone,
    string Titre,
    string? Consigne,
    string Statut,
    string StatutLibelle,
    int Priorite,
    DateTime ProgrammeeLe,
    DateTime? Echeance,
    DateTime? TermineeLe,
    bool EnRetard,
    int Avancement,
    int EtapesTotal,
    int EtapesCochees,
    string? Destinataire,
    string? DestinataireLibelle,
    int? EmployeId,
    string? EmployeNom,
    bool APrendre,
    bool FermetureAuto,
    bool FermeeParLaBase,
    bool ValidationAdmin,
    string? PreuveExigee,
    string? MotifBlocage,
    string? DernierMotifRefus,
    int NbRefus);

/// <summary>Une étape de la progression (checklist) d'une tâche.</summary>
public record TacheEtapeDto(int Id, int Ordre, string Libelle, DateTime? CocheeLe, string? CocheePar);
