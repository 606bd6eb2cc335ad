/*
 * Holds one DetailFact line, reaching its Facture and its Medicament through the two navigation
 * properties. Qte, Ppa and Mont are non-nullable decimals that default to 0, while the other
 * amounts and flags are nullable so an unset value stays distinct from zero or false.
 */
namespace DalvoNo.Modules.CHIFA.Models;

public partial class DetailFact
{
    public string NumFact { get; set; } = null!;

    public string NumLot { get; set; } = null!;

    public string NumEnr { get; set; } = null!;

    public decimal Qte { get; set; }

    public decimal Ppa { get; set; }

    public decimal Mont { get; set; }

    public decimal? MontAs { get; set; }

    public decimal? MontPharm { get; set; }

    public decimal? MajLocal { get; set; }

    public string NumEnrPrescrit { get; set; }

    public decimal? MajSub { get; set; }

    public decimal? DureeTrait { get; set; }

    public decimal? TarifRef { get; set; }

    public string Posologie { get; set; }

    public bool? Remboursable { get; set; }

    public bool? Local { get; set; }

    public bool? InfTr { get; set; }

    public bool? ApplicTr { get; set; }

    public bool? Medic { get; set; }

    public bool? Ts { get; set; }

    /// <summary>
    /// Both navigation properties start as null!, so each stays null until loaded or assigned.
    /// </summary>
    public virtual Facture NumFactNavigation { get; set; } = null!;

    public virtual Medicament MedicamentNavigation { get; set; } = null!;
}
