namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// La session d'encaissement ouverte d'un poste : l'identifiant du <c>SessionSet</c>
/// (nécessaire pour l'ouverture du tiroir), la station, la date d'ouverture, le libellé
/// lisible de l'employé.
/// </summary>
public record SessionOuverteDto(int SessionSetId, string Poste, DateTime DateOuverture, string EmployeOuverture);
