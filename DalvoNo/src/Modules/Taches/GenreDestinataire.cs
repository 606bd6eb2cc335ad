namespace DalvoNo.Modules.Taches;

/// <summary>Genre du destinataire d'une tâche (<see cref="DestinataireTache"/>).</summary>
public enum GenreDestinataire
{
    Equipe,
    Titulaire,
    Employe,
    Role,
    /// <summary>Celui qui crée la tâche pour lui-même.</summary>
    Soi,
}
