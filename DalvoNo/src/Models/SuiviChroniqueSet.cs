/*
 * Stores one follow-up note for an insured person, identified by NumAssure and RangAd, with the
 * treatment end date, author and outcome. Column lengths are capped by MaxLength.
 */
using System.ComponentModel.DataAnnotations;

namespace DalvoNo.Models;

public class SuiviChroniqueSet {

	/// <summary>
	/// The MaxLength of Note below.
	/// </summary>
	public const int NoteMax = 500;

	public int Id { get; set; }
	[MaxLength(12)]
	public string NumAssure { get; set; } = string.Empty;
	[MaxLength(2)]
	public string RangAd { get; set; } = string.Empty;
	public DateTime FinTraitement { get; set; }
	/// <summary>
	/// Uses the NoteMax constant, so changing that constant also changes this limit.
	/// </summary>
	[MaxLength(NoteMax)]
	public string Note { get; set; }
	public DateTime CreeLe { get; set; }
	[MaxLength(100)]
	public string Auteur { get; set; }
	[MaxLength(30)]
	public string Issue { get; set; } = string.Empty;
}
