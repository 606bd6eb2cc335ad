namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

/// <summary>
/// Une ligne des besoins manquants de l'onglet Centrale Commandes : un produit réclamé par au moins une instance
/// ouverte dont la quantité réclamée dépasse le stock disponible, agrégé par produit. Le détail par instance
/// (Instances) est affiché dans un RowDetailsTemplate.
/// </summary>
public class BesoinManquantEntry
{
    /// <summary>
    /// One row per product. Instances holds its per-instance detail, and NombreInstances is a
    /// separate value that is not computed from that list.
    /// </summary>
    public Guid ProduitId { get; set; }
    /// <summary>
    /// The alerts shown depend on stock. Once EstArrive is true (at least 1 in stock, so 0.5 does
    /// not count), ArriveLabel shows and CommandeSansSuiteLabel is hidden.
    /// </summary>
    public string NomProduit { get; set; }

    /// <summary>Quantité manquante pour ce produit.</summary>
    public decimal QteManquante { get; set; }

    /// <summary>Nombre d'instances ouvertes réclamant ce produit.</summary>
    public int NombreInstances { get; set; }

    /// <summary>
    /// Instances ouvertes réclamant ce produit.
    /// </summary>
    public List<InstanceManquanteEntry> Instances { get; set; } = [];

    /// <summary>
    /// Id de l'instance la plus ancienne réclamant ce produit.
    /// </summary>
    public int PremiereInstanceId { get; set; }

    /// <summary>
    /// Quantité déjà en stock au moment du chargement.
    /// </summary>
    public decimal QteStockActuelle { get; set; }

    /// <summary>
    /// Vrai quand au moins un exemplaire du produit est en stock.
    /// </summary>
    public bool EstArrive => QteStockActuelle >= 1;

    /// <summary>
    /// Libellé d'alerte quand le produit est arrivé en stock mais que des instances l'attendent encore ;
    /// null sinon.
    /// </summary>
    public string? ArriveLabel => EstArrive
        ? $"✓ Arrivé : {QteStockActuelle:0.##} en stock — servez les instances, rappelez les clients"
        : null;

    /// <summary>Vrai quand plusieurs instances ouvertes réclament ce produit.</summary>
    public bool PlusieursInstances => NombreInstances > 1;

    /// <summary>« N instance(s) » — en-tête du panneau de détail.</summary>
    public string InstancesLabel => NombreInstances <= 1 ? $"{NombreInstances} instance" : $"{NombreInstances} instances";

    /// <summary>Libellé du bouton « Ouvrir » — signale quand plusieurs instances réclament le même produit, celle ouverte étant alors la plus ancienne.</summary>
    public string OuvrirInstanceInfo => PlusieursInstances
        ? $"Ouvrir l'instance la plus ancienne ({NombreInstances} instances réclament ce produit)"
        : "Ouvrir l'instance qui réclame ce produit";

    /// <summary>Quantité suggérée pour la commande.</summary>
    public decimal QteSuggere { get; set; }

    /// <summary>Prix d'achat actuel du produit, pour l'estimation de commande.</summary>
    public decimal PrixAchat { get; set; }

    /// <summary>Id du dernier fournisseur de ce produit — null si jamais commandé.</summary>
    public Guid? DernierFournisseurId { get; set; }

    /// <summary>
    /// Vrai si ce produit est déjà dans une commande ouverte.
    /// </summary>
    public bool EstCommande { get; set; }

    /// <summary>Date de la commande ouverte contenant ce produit (null si non commandé).</summary>
    public DateTime? DateCommande { get; set; }

    /// <summary>
    /// Vrai si ce produit est commandé depuis trop longtemps sans rien recevoir.
    /// </summary>
    public bool CommandeSansSuite { get; set; }

    /// <summary>Libellé d'alerte quand <see cref="CommandeSansSuite"/> est vrai et que rien n'est arrivé en stock — null sinon.</summary>
    public string? CommandeSansSuiteLabel => CommandeSansSuite && !EstArrive
        ? $"⚠ Commandé{(DateCommande is { } d ? $" le {d:dd/MM}" : "")}, rien reçu — relancer le grossiste ou recommander"
        : null;

    /// <summary>Vrai quand l'alerte de commande sans suite doit être affichée.</summary>
    public bool CommandeSansSuiteVisible => CommandeSansSuiteLabel != null;
}
