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
    FactureChifaNonImportee,

    // Other names of the members above, as the agent spells them; written on the wire under the first name.
    InstanceChifa = InstanceCreee,
    Rupture = StockSeuil,
    MouvementProduitSuivi = MouvementProduit,
    LectureCarteAssuré = CarteChifaAssure,
    ArticleSaisiManuellement = SortieSaisieManuelle,
    Rapport = RapportPeriodique,
    AvisMedicalRepondu = AvisControleMedical,
    OrdonnanceNonImportee = FactureChifaNonImportee,
}

/// <summary>Nature de la cible d'une règle de notification.</summary>
public enum TypeCibleNotificationMobile
{
    /// <summary>
    /// MotifCaisse targets a cash-register reason rather than a product or a policyholder.
    /// </summary>
    Produit,
    Assure,
    MotifCaisse,

    // Appended (numbers of the members above unchanged): names the agent uses.
    Autre,

    // Other names of the members above, as the agent spells them; written on the wire under the first name.
    AssureChifa = Assure,
}

public enum PeriodiciteRapportMobile
{
    /// <summary>
    /// Values are implicit; Journalier, the first member, is the default value.
    /// </summary>
    Journalier,
    Hebdomadaire,
    Mensuel,
    Annuel,

    // Other names of the members above, as the agent spells them; written on the wire under the first name.
    Quotidien = Journalier,
}
