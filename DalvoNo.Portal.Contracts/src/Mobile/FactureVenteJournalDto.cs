using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

// ═══════════════════════════════════════════════════════════════════
// GET /api/mobile/ventes/journal?days=7   → FactureVenteJournalDto
// ═══════════════════════════════════════════════════════════════════
// Les champs MontantHt / MontantTva / MontantTtc / Timbre /
// TotalAPayer ne sont pas sérialisés quand ils sont null
// (JsonIgnoreCondition.WhenWritingNull).

public record FactureVenteJournalDto(
    int Id,
    string NumeroFacture,
    DateTime DateFacture,
    string Client,
    string Employe,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? MontantHt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? MontantTva,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? MontantTtc,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? Timbre,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalAPayer,
    string ModeReglement,
    bool EstImprimee,
    IReadOnlyList<VenteLigneDto>? Lignes = null);
