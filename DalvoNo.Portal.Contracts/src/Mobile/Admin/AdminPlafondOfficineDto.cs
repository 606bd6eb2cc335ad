namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>Une ligne du plafond propre à une officine (opération + seuils, null = illimité).</summary>
public record AdminPlafondOfficineDto(Guid PharmacieId, string Officine, string Operation, string OperationLibelle, int? Jour, int? Mois, int? An);
