namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

/// <summary>
/// Détail d'une instance ouverte réclamant un produit manquant (cf.
/// <see cref="BesoinManquantEntry.Instances"/>) — affiché dans le RowDetailsTemplate de la grille.
/// </summary>
public class InstanceManquanteEntry
{
    public int InstanceId { get; set; }
    public DateTime Date { get; set; }
    public string Client { get; set; }
    /// <summary>
    /// Shown with up to two decimals in Libelle. For example, 15 shows as "15" and 15.5 shows as
    /// "15.5".
    /// </summary>
    public decimal Qte { get; set; }

    /// <summary>
    /// This only adds the "déjà commandé" suffix to Libelle.
    /// </summary>
    public bool EstCommande { get; set; }

    /// <summary>Rappel en clair dans le détail — « 06/01 · client · 15 bte(s) », suivi de « déjà commandé » quand EstCommande est vrai.</summary>
    public string Libelle => $"{Date:dd/MM} · {Client} · {Qte:0.##} bte(s)" + (EstCommande ? " · déjà commandé" : "");
}
