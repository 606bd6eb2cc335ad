/*
 * Carries one product line of an invoice being imported: its lot and record identifiers, quantity,
 * price and amount fields, flags, and the linked medicament, with a display label. It holds data
 * only; FactureImportation reads these lines for its content summary.
 */
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Importation;

/// <summary>
/// Détail d'un produit d'une facture CHIFA à importer.
/// </summary>
public class LigneSortieChifaImportation
{
    public string NumFact { get; set; }
    public string NumLot { get; set; }
    public string NumEnr { get; set; }
    /// <summary>
    /// FactureImportation sums this value across lines for its box count, and a fractional total
    /// shows up to two decimals.
    /// </summary>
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

    public Medicament MedicamentNavigation { get; set; }

    /// <summary>
    /// Libellé de désignation du produit.
    /// </summary>
    public string MedicamentDisplay { get; set; }
}
