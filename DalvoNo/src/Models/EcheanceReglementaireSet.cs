/*
 * Plain data class for one regulatory obligation: label, category, reference, instructions and
 * steps, how it is scheduled (next due date, period in months, fixed-date flag, notice in days,
 * recipient), whether an administrator must approve it and what proof is required, plus last
 * completion and notes. It has no logic of its own.
 */
namespace DalvoNo.Models;

/// <summary>
/// A regulatory obligation of the pharmacy (or of one employee) and its next due date.
/// </summary>
public class EcheanceReglementaireSet
{
    public int Id { get; set; }
    public string? Code { get; set; }
    /// <summary>
    /// When set, this is the employee the obligation belongs to.
    /// </summary>
    public int? EmployeSetId { get; set; }
    public string Libelle { get; set; }
    public string Categorie { get; set; }
    public string? Reference { get; set; }
    public string? Consigne { get; set; }
    /// <summary>Steps, one per line.</summary>
    public string? Etapes { get; set; }
    public string Mode { get; set; }
    public DateTime? ProchaineEcheance { get; set; }
    public int PeriodiciteMois { get; set; }
    public bool DateFixe { get; set; }
    public int PreavisJours { get; set; }
    public string Destinataire { get; set; }
    public bool ValidationAdmin { get; set; }
    public string PreuveExigee { get; set; }
    /// <summary>
    /// A newly built instance starts active. No other code here sets this field.
    /// </summary>
    public bool Actif { get; set; } = true;
    public DateTime? DerniereRealisation { get; set; }
    public int? RecurrenteId { get; set; }
    public string? NumeroFacture { get; set; }
    public string? Notes { get; set; }
    public DateTime CreeLe { get; set; }
    public DateTime ModifieLe { get; set; }
}
