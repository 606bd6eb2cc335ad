namespace DalvoNo.Models;

public class TacheEtapeSet
{
    public int Id { get; set; }         // Clé primaire
    public Guid TacheId { get; set; }   // Clé étrangère vers TacheSet
    /// <summary>
    /// Determines the display order of a task's steps. The Id does not.
    /// </summary>
    public int Ordre { get; set; }      // Ordre des étapes
    public string Libelle { get; set; }// Description de l'étape
    public DateTime? CocheeLe { get; set; }
    /// <summary>
    /// Set together with CocheeLe when a step is ticked.
    /// </summary>
    public int? CocheeParEmployeId { get; set; } = default;
    public virtual TacheSet Tache { get; set; }
}
