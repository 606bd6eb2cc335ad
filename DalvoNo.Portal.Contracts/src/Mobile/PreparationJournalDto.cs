using System;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

// ═══════════════════════════════════════════════════════════════════
// GET /api/mobile/stock/preparations/{id}  → PreparationJournalDto
// ═══════════════════════════════════════════════════════════════════
// `TotalNet` est `[JsonIgnore(WhenWritingNull)]` : absent du JSON
// quand il est null.

public record PreparationJournalDto(
    int Id,
    DateTime Date,
    string Patient,
    string Employe,
    DateOnly? Expiration,
    string FormeGalenique,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalNet,
    string CodeBarre,
    bool EstEncaissee);
