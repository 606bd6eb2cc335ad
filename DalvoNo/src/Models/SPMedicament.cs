/*
 * Extends ProduitSet with drug registration data: dosage, a required DCI and form, an optional
 * manufacturer and brand, registration dates, a reference tariff and a reimbursement rate.
 * Properties tagged with SearchUI carry a label string.
 */
using DalvoNo.Core.Searching;
using System.ComponentModel.DataAnnotations;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Models;

public class SPMedicament : ProduitSet {

    [SearchUI("Dosage")]
    public string Dosage { get; set; }
    public int DCIId { get; set; }
    public int FormeId { get; set; }
    /// <summary>
    /// Nullable, so the Fabricant navigation can stay null when no manufacturer is linked.
    /// </summary>
    public int? FabricantId { get; set; }
    public int? NomMarqueId { get; set; }
    public DCI DCI { get; set; }
    public Fabricant Fabricant { get; set; }
    public string Conditionnement { get; set; }
    [SearchUI("Code CNAS")]
    public string CodeCNAS { get; set; }
    public string NumeroEnregistrement { get; set; }
    public DateTime? DateEnregistrementInitial { get; set; }
    public DateTime? DateEnregistrementFinal { get; set; }
    public int? DureeStabiliteMois { get; set; }
    /// <summary>
    /// Tariff and rate are nullable and hold no value when absent, unlike Remboursable, which is
    /// always true or false.
    /// </summary>
    public decimal? TarifRef { get; set; }
    public decimal? TauxRemboursement { get; set; }
    [SearchUI("Remboursable")]
    public bool Remboursable { get; set; }
    [SearchUI("Générique")]
    public bool EstGenerique { get; set; }
    public string SourceSheet { get; set; }
    [SearchUI("Pays")]
    public string Pays { get; set; }
    public bool IsLocal { get; set; }
    public bool IsMedicament { get; set; }
    public string Generic { get; set; }
	public string ChangeHistory { get; set; }
}
