namespace DalvoNo.Modules.Sorties.Instances.Transfert;

/// <summary>
/// Vue d'affichage d'une instance « cible » (destinataire potentiel d'un transfert
/// de ligne).
/// </summary>
public class InstanceCibleDto
{
	/// <summary>
	/// Filled by the repository from a sale; only Libelle is computed here.
	/// </summary>
	public int Id { get; set; }
	public DateTime Date { get; set; }
	public string? NumeroFacture { get; set; }
	public string? ClientLabel { get; set; }
	public int NbLignes { get; set; }
	public decimal Total { get; set; }

	/// <summary>Libellé compact de l'instance.</summary>
	public string Libelle => $"Instance #{Id}";

	/// <summary>Désignations produit des lignes de cette instance.</summary>
	public List<string> Produits { get; set; } = new();
}
