/*
 * Holds a Medicament record with its DetailFact lines and its Forme, and builds display text from
 * NomCom, Dosage and Conditionnement. Several dates are plain strings and many flags are char?, so
 * nothing here parses or validates them. Four properties carry SearchUI labels.
 */
using System.Collections.Generic;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Modules.CHIFA.Models;

public partial class Medicament : BindableBase, IPKable, IPKable<int>
{
    public string NumEnr { get; set; } = null!;

    [SearchUI("Medicament")]
    public string NomCom { get; set; }

    [SearchUI("DCI")]
    public string NomDci { get; set; }

    public string Dosage { get; set; }

    public string Unite { get; set; }

    public string Conditionnement { get; set; }

    public char? Convention { get; set; }

    public char? Remboursable { get; set; }

    public string DateRemboursement { get; set; }

    public string DateArretRemboursement { get; set; }

    public string DateDecision { get; set; }

    public decimal? TarifRef { get; set; }

    public decimal? Taux { get; set; }

    public string CodeForme { get; set; }

    public char? Tableau { get; set; }

    public char? Hopital { get; set; }

    public char? SecteurSanitaire { get; set; }

    public char? Officine { get; set; }

    public string Pays { get; set; }

    [SearchUI("Laboratoire")]
    public string Laboratoire { get; set; }

    public char? Cm { get; set; }

    [SearchUI("Code CNAS")]
    public string CodeMedic { get; set; }

    public string DateTr { get; set; }

    public string Observation { get; set; }

    public string CodeDci { get; set; }

    public string CodeSp { get; set; }

    public char? InfTr { get; set; }

    public char? Generic { get; set; }

    public char? Medic { get; set; }

    /// <summary>
    /// DetailFactNavigation and Forme have internal setters, so only code in the same assembly can
    /// replace them; the collection starts empty.
    /// </summary>
    public virtual ICollection<DetailFact> DetailFactNavigation { get; internal set; } = new List<DetailFact>();

    public virtual Forme Forme { get; internal set; }


    /// <summary>
    /// Id is get-only and excluded from mapping; the string NumEnr is a separate property.
    /// </summary>
    [NotMapped]
    public int Id { get; }

    /// <summary>
    /// With NomCom "A", Dosage "10" and Conditionnement "B" this gives "A 10 B"; a null Dosage
    /// gives "A  B" with two spaces.
    /// </summary>
    public override string ToString() => $"{NomCom} {Dosage} {Conditionnement}";
}
