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

/// <summary>Champ sur lequel porte la recherche de produits du suivi des boîtes.</summary>
public enum ModeRecherche
{
    NomOuDci,
    Nom,
    Dci
}

/// <summary>Montants encaissés au comptoir (espèces et TPE) d'une ligne du suivi.</summary>
public interface IEncaissement
{
    decimal Especes { get; set; }
    decimal Tpe { get; set; }
}
