namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>Une ligne du plafond d'un plan d'abonnement (opération + seuils Jour/Mois/An, null = illimité).</summary>
public record AdminPlafondPlanDto(int PlanId, string Plan, string Operation, string OperationLibelle, int? Jour, int? Mois, int? An);
