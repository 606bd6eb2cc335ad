namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>Issue CNAS d'une facture d'un bordereau, au rapprochement des paiements.</summary>
public enum RejetStatut
{
    NonVerifie,
    EnAttente,
    Paye,
    RejetPartiel,
    RejetTotal,
}
