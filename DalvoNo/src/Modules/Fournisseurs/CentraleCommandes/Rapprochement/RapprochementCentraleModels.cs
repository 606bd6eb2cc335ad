namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes.Rapprochement;

/// <summary>
/// Une ligne du rapprochement : tient la comparaison entre la commande, la facture et la réception.
/// `EstConforme` est `true` tant qu'aucun écart n'est relevé.
/// `UgAttendue` / `UgRecue` portent les unités gratuites attendues et reçues.
/// </summary>
public sealed record LigneRapprochement(
	Guid ProduitId,
	string Produit,
	decimal QteCommandee,
	decimal QteFacturee,
	decimal QteRecue,
	decimal UgAttendue,
	decimal UgRecue,
	decimal PrixCommande,
	decimal PrixFacture,
	decimal RistourneAttendue,
	decimal RistourneRecue,
	IReadOnlyList<EcartRapprochement> Ecarts,
	IReadOnlyList<int>? LignesEntreeIds,
	bool EnRupture = false)
{
	public bool EstConforme => Ecarts.Count == 0;

	/// <summary>
	/// Positive when more was invoiced than ordered.
	/// </summary>
	public decimal EcartQuantite => QteFacturee - QteCommandee;
}

/// <summary>
/// Toutes les lignes rapprochées, avec leurs totaux.
/// </summary>
public sealed record ResultatRapprochement(IReadOnlyList<LigneRapprochement> Lignes)
{
	/// <summary>
	/// Counts lines with at least one gap, not the gaps themselves.
	/// </summary>
	public int NbEcarts => Lignes.Count(l => !l.EstConforme);
	public int NbLignesLivrees => Lignes.Count(l => l.QteCommandee > 0 && l.QteRecue > 0);
	public int NbLignesCommandees => Lignes.Count(l => l.QteCommandee > 0);
	/// <summary>
	/// Lines marked `EnRupture` are left out, and free units are valued at the order price: 10
	/// ordered + 2 expected free at 5 gives 60.
	/// </summary>
	public decimal MontantCommande => Lignes.Where(l => !l.EnRupture).Sum(l => (l.QteCommandee + l.UgAttendue) * l.PrixCommande);
	/// <summary>
	/// Uses the received quantity, not the invoiced one, at the invoiced price. Out-of-stock lines
	/// are still counted.
	/// </summary>
	public decimal MontantFacture => Lignes.Sum(l => l.QteRecue * l.PrixFacture);
}
