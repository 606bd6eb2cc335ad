namespace DalvoNo.Modules.CHIFA.Importation.Analyse;

/// <summary>État d'une facture CHIFA dans l'analyse d'import.</summary>
public enum EtatFactureImport
{
    Inconnue,
    Nouvelle,
    AImporter,
    Importee,
    Incomplete,
    Annulee,
    TropRecente,
    HorsPeriode,
    AvantInstallation,
}

/// <summary>Statut d'une ligne de facture CHIFA dans l'analyse d'import.</summary>
public enum StatutLigneImport
{
    PasEncoreRapproche,
    Prete,
    Importee,
    Absente,
    ProduitInconnu,
    PrixDifferent,
    StockInsuffisant,
    AProposerParPharmacien,
}

/// <summary>État d'une ligne dans l'éditeur d'import.</summary>
public enum EtatLigneEditeur
{
    Couverte,
    AScanner,
    Bloquee,
}
