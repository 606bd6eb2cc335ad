/*
 * Holds one DetailFactCm line with the same amounts and flags as DetailFact, plus QteAccord,
 * QteRej and a string DecisionCm. It declares no navigation properties, so reaching related
 * records goes through the NumFact and NumEnr strings.
 */
namespace DalvoNo.Modules.CHIFA.Models;

public partial class DetailFactCm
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

    public bool? Remboursable { get; set; }

    public bool? Local { get; set; }

    public bool? InfTr { get; set; }

    public bool? ApplicTr { get; set; }

    public bool? Medic { get; set; }

    public bool? Ts { get; set; }

    public decimal? QteAccord { get; set; }

    public string Posologie { get; set; }

    public decimal? QteRej { get; set; }

    /// <summary>
    /// This DecisionCm is a string, so a value taken from FactureCm.DecisionCm, an int?, has to be
    /// converted first.
    /// </summary>
    public string DecisionCm { get; set; }
}
