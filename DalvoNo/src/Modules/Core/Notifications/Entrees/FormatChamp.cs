namespace DalvoNo.Modules.Core.Notifications.Entrees
{
    /// <summary>
    /// Comment rendre la valeur d'un champ d'entrée dans un message (<see cref="ChampsEntrees.Champ"/>) :
    /// valeur brute (texte, montant, quantité, date, booléen, énuméré) ou identifiant résolu en nom
    /// (client, dépôt, employé, fournisseur, inventaire, lot, pharmacie, produit).
    /// </summary>
    public enum FormatChamp
    {
        Texte,
        Montant,
        Quantite,
        Date,
        Booleen,
        Enumere,
        Client,
        Depot,
        Employe,
        Fournisseur,
        Inventaire,
        LotEntree,
        Pharmacie,
        Produit,
    }
}
