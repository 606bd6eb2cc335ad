namespace DalvoNo.Models;

/// <summary>
/// State of a supplier order.
/// </summary>
public enum CommandeStatut
{
    Brouillon,
    Saisie,
    Validee,
    Transmise,
    Envoyee,
    Commandee,
    EnCours,
    Recue,
    Annulee,
}
