namespace DalvoNo.Portal.Contracts.Mobile;

public enum TypeProduitCommande
{
    /// <summary>
    /// Tous = 0 is the default value of an unset field, so a missing filter means no product-type
    /// restriction.
    /// </summary>
    Tous = 0,
    Medicaments = 1,
    Parapharmacie = 2,

    // Other names of the members above, as the agent spells them; written on the wire under the first name.
    OfficinalOnly = Medicaments,
    ComptoirOnly = Parapharmacie,
}

/// <summary>Disponibilité d'un produit chez le fournisseur.</summary>
public enum DisponibiliteMobile
{
    Disponible,
    Rupture,
    Quota,

    // Appended (numbers of the members above unchanged): names the agent uses.
    NonConnu,
}

/// <summary>Écart relevé au rapprochement d'une commande avec ses entrées.</summary>
public enum EcartRapprochementMobile
{
    /// <summary>
    /// Values are implicit; append new kinds of gap at the end to keep numeric payloads stable.
    /// </summary>
    NonLivre,
    Manquant,
    Excedent,
    HorsCommande,
    PrixPlusEleve,
    PrixPlusBas,
    UgManquante,
    RemiseManquante,

    // Appended (numbers of the members above unchanged): names the agent uses.
    Aucun,
    Remplacement,
    PrixAbsent,
    PrixDifferent,

    // Other names of the members above, as the agent spells them; written on the wire under the first name.
    Surplus = Excedent,
    FactureSansCommande = HorsCommande,
    RestantEnAttente = NonLivre,
}

public enum TypeBonusMobile
{
    /// <summary>
    /// The underscores in the names are significant if the enum is serialised by name.
    /// </summary>
    Ristourne,
    UG_Pourcent,
    UG_Qte,

    // Appended (numbers of the members above unchanged): names the agent uses.
    Aucun,
    Euro,
    Pourcent,
}
