/*
 * Immutable records that carry a medicine row, its dated tariff amounts, and the requests that ask
 * for one medicine's detail or for statistics over a date range.
 */
using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile
{
    // DTOs for Chifa endpoints (Section: Chifa)

    public record ChifaMedicamentJournalDto(
        string NumEnr,
        string NomCom,
        string NomDci,
        string Dosage,
        string Forme,
        string Conditionnement,
        decimal TarifRef,
        decimal Taux,
        string Remboursable,
        string Laboratoire,
        string Pays,
        string CodeMedic
    );

    public record ChifaMedicamentDetailRequest(string NumEnr);
    /// <summary>
    /// DateDebut is required but DateFin is nullable, so a tariff can have a start date and no end
    /// date.
    /// </summary>
    public record ChifaTarifDto(
        DateOnly DateDebut,
        DateOnly? DateFin,
        decimal Montant
    );
    public record ChifaMedicamentDetailDto(ChifaMedicamentJournalDto Entete, IReadOnlyList<ChifaTarifDto> Tarifs);
    /// <summary>
    /// Both bounds default to null, so new ChifaStatsRequest() sets no dates.
    /// </summary>
    public record ChifaStatsRequest(DateOnly? Du = null, DateOnly? Au = null);
}
