namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Types de règle de notification paramétrables.</summary>
public enum TypeRegleNotificationMobile
{
    /// <summary>
    /// Values are implicit; several names mirror members of TypeNotification, but the numbers do
    /// not line up.
    /// </summary>
    ClotureCaisse,
    InstanceCreee,
    StockSeuil,
    MouvementProduit,
    CarteChifaAssure,
    SortieSaisieManuelle,
    RapportPeriodique,
    OperationCaisse,
    BordereauRegle,
    AvisControleMedical,
    FactureChifaNonImportee
}

/// <summary>Nature de la cible d'une règle de notification.</summary>
public enum TypeCibleNotificationMobile
{
    /// <summary>
    /// MotifCaisse targets a cash-register reason rather than a product or a policyholder.
    /// </summary>
    Produit,
    Assure,
    MotifCaisse
}

public enum PeriodiciteRapportMobile
{
    /// <summary>
    /// Values are implicit; Journalier, the first member, is the default value.
    /// </summary>
    Journalier,
    Hebdomadaire,
    Mensuel,
    Annuel
}
