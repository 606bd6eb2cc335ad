/*
 * Holds one record of int? settings plus the FomatPapier string; each int? may be null, which
 * stays distinct from 0, and no relation between the fields is enforced here.
 */
namespace DalvoNo.Modules.CHIFA.Models;

public partial class ParametreCodeBarre
{
    public string FomatPapier { get; set; }

    public int? MargeLeft { get; set; }

    public int? MargeRight { get; set; }

    public int? MargeTop { get; set; }

    public int? MargeBottom { get; set; }

    public int? CodebarreHauteur { get; set; }

    public int? CodebarreLargeur { get; set; }

    public int? EspaceVertical { get; set; }

    public int? EspaceHorizontal { get; set; }

    public int? TailleLibelle1 { get; set; }

    public int? TailleLibelle2 { get; set; }

    public int? TaillePoliceLibelle1 { get; set; }

    public int? TaillePoliceLibelle2 { get; set; }

    public int? PositionYLibelle1 { get; set; }

    public int? PositionYLibelle2 { get; set; }

    public int? PapierHauteur { get; set; }

    public int? PapierLargeur { get; set; }
}
