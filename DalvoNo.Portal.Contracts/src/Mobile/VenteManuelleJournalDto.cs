/*
 * Immutable positional record for one journal entry, carrying its date, people, product, an
 * optional lot, the quantity and the price.
 */
using System;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile
{
    /// <summary>
    /// When TotalVente is null, System.Text.Json leaves the property out of the written JSON.
    /// </summary>
    public record VenteManuelleJournalDto(
        long Id,
        DateTime Date,
        string Canal,
        string Client,
        string Employe,
        string Produit,
        string CodeBarre,
        string? Lot,
        decimal Qte,
        decimal PrixVente,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalVente
        )
    {
    }
}
