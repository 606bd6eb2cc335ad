namespace DalvoNo.Modules.Statistiques.Query;

/// <summary>Axe d'analyse du cube des ventes (lignes ou colonnes du tableau croisé).</summary>
public enum DimensionCube
{
    Aucune,
    Temps,
    Canal,
    Organisme,
    CategorieProduit,
    OrigineDocument,
    Fournisseur
}

/// <summary>Mesure agrégée par le cube des ventes.</summary>
public enum MesureCube
{
    CA,
    CaEncaisse,
    Benefice,
    BeneficeTotal,
    CoutAchat,
    Unites,
    NbLignes,
    CaSansUg,
    CaUg,
    BoitesUg
}

/// <summary>Pas de temps des séries et de l'axe Temps.</summary>
public enum Granularite
{
    Jour,
    Semaine,
    Mois,
    Trimestre,
    Annee,
    Total
}

/// <summary>Axe d'analyse du cube des achats.</summary>
public enum DimensionAchat
{
    Aucune,
    Temps,
    Fournisseur,
    CategorieProduit,
    Fabricant,
    Piece
}

/// <summary>Mesure agrégée par le cube des achats.</summary>
public enum MesureAchat
{
    TotalHt,
    TotalTtc,
    Tva,
    Remise,
    Net,
    Quantite,
    NbLignes
}
