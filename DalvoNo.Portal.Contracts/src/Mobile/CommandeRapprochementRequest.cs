/*
 * Positional record carrying only a Guid CommandeId, compared by value.
 */
using System;

namespace DalvoNo.Portal.Contracts.Mobile;

public record CommandeRapprochementRequest(Guid CommandeId);
