namespace DalvoNo.Modules.Taches.Ecran;

public partial class TachesOfficineViewModel
{
    /// <summary>Le prénom de l'employé de la tâche sélectionnée, pour les messages des gestes.</summary>
    private string Prenom => !string.IsNullOrWhiteSpace(TacheSelectionnee?.EmployeNom)
        ? TacheSelectionnee.EmployeNom.Split(' ')[0]
        : "l'employé";
}
