/*
 * Carries everything the A4 sales invoice print window binds to. That covers the pharmacy's
 * identity and tax registration fields, the invoice header and payment details, the client's
 * identifiers, the amounts, and a flat list of lines. The journal view model fills the same line
 * type when an invoice is selected.
 */
using System;
using System.Collections.Generic;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.FacturesVentes;

/// <summary>
/// Données nécessaires à l'impression d'une facture de vente privée.
/// Ce DTO est transmis par le <see cref="IFactureVentePrintService"/>.
/// </summary>
public class FactureVentePrintData
{
    public string? NomOfficine { get; set; }
    public string? NomPharmacien { get; set; }
    public string? AdresseOfficine { get; set; }
    public string? TelOfficine { get; set; }
    public string? NifOfficine { get; set; }
    public string? NisOfficine { get; set; }
    public string? RcOfficine { get; set; }
    public string? AiOfficine { get; set; }

    public string? NumeroFacture { get; set; }
    public DateTime DateFacture { get; set; }
    public string? ModeReglement { get; set; }
    public string? NumeroCheque { get; set; }
    public string? BanqueCheque { get; set; }
    public bool IsCheque { get; set; }

    public string? NomClient { get; set; }
    public string? AdresseClient { get; set; }
    public string? NIFClient { get; set; }
    public string? NISClient { get; set; }
    public string? RCClient { get; set; }
    public string? AIClient { get; set; }

    public decimal MontantExonere { get; set; }
    public decimal MontantHT { get; set; }
    public decimal TauxTVA { get; set; }
    public decimal MontantTVA { get; set; }
    public decimal MontantTTC { get; set; }
    public decimal MontantTimbre { get; set; }
    /// <summary>
    /// Defaults to "Timbre fiscal", so the stamp row has a label when none is set.
    /// </summary>
    public string LabelTimbre { get; set; } = "Timbre fiscal";
    public decimal TotalAPayer { get; set; }

    public List<FactureVenteLignePrint> Lignes { get; set; } = new();

    public string? ConditionsReglement { get; set; }
}

/// <summary>
/// One printed row, holding designation, quantity, unit price and line total as given by whoever
/// fills it; nothing here recomputes the total.
/// </summary>
public class FactureVenteLignePrint
{
    public string? Designation { get; set; }
    public decimal Qte { get; set; }
    public decimal PrixUnitaire { get; set; }
    public decimal Total { get; set; }
}
