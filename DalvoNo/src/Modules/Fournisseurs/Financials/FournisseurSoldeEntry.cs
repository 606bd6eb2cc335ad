/*
 * A supplier balance row keyed by Guid, holding the name, the total of purchases, the total of
 * payments and the current balance.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Fournisseurs.Financials;


public class FournisseurSoldeEntry : BindableBase, IPKable<Guid>
{
	#region Properties

	public Guid Id { get; set; }
	public  string?                   NomFournisseur   { get; set; }
	public decimal                   TotalAchats      { get; set; }
	public decimal                   TotalPaiements   { get; set; }
	/// <summary>
	/// These are auto-properties, so changing them after binding raises no PropertyChanged.
	/// </summary>
	public decimal                   SoldeActuel      { get; set; }
	 
	#endregion Properties
 
}
