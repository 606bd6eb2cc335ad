namespace DalvoNo.Models;

/// <summary>
/// Kind of a stock movement. The numbers are stored and the migrations' SQL names some of them
/// (8, 12, 14, 17, 18), so they must not move.
/// </summary>
public enum StockTransactionType
{
    AJOUT_ACHAT_FOURNISSEUR = 0,
    AJUSTEMENT_ACHAT_FOURNISSEUR,
    AVOIR_FOURNISSEUR,
    VENTE_LIBRE,
    VENTE_CHIFA,
    RETOUR_LIBRE,
    RETOUR_CHIFA,
    ENTREE_ECHANGE,
    SORTIE_ECHANGE = 8,
    AJUSTEMENT_SORTIE_ECHANGE,
    ENTREE_CLIENT,
    REGULARISATION,
    AJUSTEMENT_INVENTAIRE = 12,
    AJUSTEMENT_INVENTAIRE_FAUX_STOCK,
    ADJUSTMENT_STOCK = 14,
    TRANSFER_IN,
    TRANSFER_OUT,
    PRODUIT_ABIME = 17,
    PRODUIT_PERIME = 18,
    FAUX_STOCK,
}
