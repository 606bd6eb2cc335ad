namespace DalvoNo.Modules.Statistiques.BoitesVendues;

/// <summary>Pas de regroupement du suivi des boîtes vendues.</summary>
public enum GranulariteBoites
{
    Jour,
    Semaine,
    Mois,
    Annee
}

/// <summary>Période de référence à laquelle le suivi des boîtes se compare.</summary>
public enum ModeComparaison
{
    Aucune,
    PeriodePrecedente,
    AnneePrecedente
}
