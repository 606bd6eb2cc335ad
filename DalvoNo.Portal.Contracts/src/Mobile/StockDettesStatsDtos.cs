/*
 * Immutable positional records that carry supplier debt and stock statistics and VAT bands for the
 * mobile contracts; each result wraps per-supplier lists with optional summary rows that default
 * to null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile
{
    public record DettesFournisseursStatsDto(
        IReadOnlyList<DetteFournisseurStatDto> Dettes,
        SyntheseStatDto? Synthese = null);

        /// <summary>
        /// The nine leading amounts are required, while the trailing count fields default to zero,
        /// so callers may omit them.
        /// </summary>
        public record StockFournisseurStatDto(
        string Fournisseur,
        decimal StockGlob,
        decimal TotalBl,
        decimal TotalFact,
        decimal TotFMed,
        decimal TotFPara,
        decimal TotBMed,
        decimal TotBPara,
        decimal NbU,
        decimal NbBl = 0,
        decimal NbBMed = 0,
        decimal NbBPara = 0,
        decimal NbFMed = 0,
        decimal NbFPara = 0);

    public record StockNonPayeStatDto(
        string Fournisseur,
        decimal ValeurStockAchat,
        decimal Dette,
        decimal StockNonPaye,
        decimal QteStock);

    /// <summary>
    /// The two summaries are independent, so either may stay null while the lists are filled.
    /// </summary>
    public record StockStatsDto(
        IReadOnlyList<StockFournisseurStatDto> ParFournisseur,
        IReadOnlyList<StockNonPayeStatDto> NonPaye,
        SyntheseStatDto? SyntheseStockFournisseur = null,
        SyntheseStatDto? SyntheseNonPaye          = null);

    /// <summary>
    /// One VAT band: its label, rate, taxable base and tax amount.
    /// </summary>
    public record BandeTvaDto(
        string Libelle,
        decimal Taux,
        decimal BaseHt,
        decimal Tva);
}
