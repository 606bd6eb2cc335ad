namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Période d'un rapport automatique : [Debut, Fin[, exactement le découpage que fixe le portail
/// déclencheur (<c>PlanificationRapport.PeriodeCouranteManquante</c> : la semaine
/// débute le lundi, le mois le 1er, l'année le 1er janvier). Agent et portail concordent ainsi :
/// la dédup du portail (<c>ExecutionRapport.UkPeriode</c>) et rattrapage sont garantis.
/// </summary>
public readonly record struct PeriodeRapport(DateTime Debut, DateTime Fin, string Libelle);
