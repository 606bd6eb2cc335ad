using DalvoNo.Core.Security.Services;

namespace DalvoNo.Modules.Taches;

/// <summary>
/// L'acteur d'un mouvement (création, prise, réponse, clôture, validation, retour, accompagnement).
/// </summary>
/// <param name="Auteur">Qui agit : <c>Titulaire</c>, <c>Moteur</c> (règles, reprise,
/// rappels), <c>IA</c> ou <c>Employe</c>.</param>
public readonly record struct ActeurTache(string Auteur, int? EmployeId, string Nom)
{
    /// <summary>Pour tracer le titulaire, qui signe depuis le compte <c>Admin</c> partagé.</summary>
    public static ActeurTache Titulaire => new("Titulaire", null, "Titulaire");

    /// <summary>
    /// Used for actions taken by rules, resumption and reminders; it never carries an employee id.
    /// </summary>
    public static ActeurTache Moteur => new("Moteur", null, "DalvoNo");

    public static ActeurTache IA => new("IA", null, "Assistant");

    public static ActeurTache Employe(int id, string nom = "") => new("Employe", id, nom);

    public bool EstTitulaire => Auteur == "Titulaire";

    /// <summary>
    /// Requires an id as well as the author, so a value whose author is "Employe" but has no id
    /// does not count as an employee.
    /// </summary>
    public bool EstEmploye => Auteur == "Employe" && EmployeId.HasValue;

    /// <summary>
    /// Le signataire est-il le titulaire ? Un employé connecté et signant un geste important
    /// est un employé, pas le titulaire.
    /// </summary>
    public static ActeurTache Depuis(ISecurityService securite)
        => securite?.CurrentUserId is { } employe && !securite.IsAdminSession
            ? Employe(employe, securite.CurrentUser ?? "")
            : Titulaire;
}
