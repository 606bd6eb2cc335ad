using System;
using System.Collections.Generic;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.FacturesVentes;

/// <summary>
/// Entité affichée dans le journal des factures de vente.
/// Les lignes (désignation, qté, etc.) sont extraites du <see cref="SortieVenteLibreSet"/>
/// sélectionné à la demande (lazy) — elles ne sont pas chargées dans la liste principale.
/// </summary>
internal class FactureVenteJournalEntity : BindableBase, IPKable, IPKable<int>
{
    /// <summary>
    /// Identifies the invoice; SelectEntityAsync loads the full invoice with this id.
    /// </summary>
    public int Id { get; set; }

    public string NumeroFacture { get; set; } = null!;

    public DateTime DateFacture { get; set; }

    public string NomClient { get; set; } = null!;

    public string? Employe { get; set; }
    public string? NIFClient { get; set; }
    public string? NISClient { get; set; }
    public decimal MontantExonere { get; set; }
    public decimal MontantHT { get; set; }
    public decimal MontantTVA { get; set; }
    public decimal MontantTTC { get; set; }
    public decimal MontantTimbre { get; set; }
    public decimal TotalAPayer { get; set; }
    public ModeReglementFacture ModeReglement { get; set; }
    public string? NumeroCheque { get; set; }
    public string? BanqueCheque { get; set; }

    /// <summary>Facture imprimée ?</summary>
    public bool IsImprimee { get; set; }
    /// <summary>Date/heure du dernier tirage.</summary>
    public DateTime? DateImpression { get; set; }
    public int SortieVenteLibreId { get; set; }

    // ── Lignes de facture (lazy-loaded) ────────────────────────────────
    /// <summary>Les lignes sont chargées à la sélection de la facture.</summary>
    public List<FactureVenteLignePrint> Lignes { get; set; } = new();
}
