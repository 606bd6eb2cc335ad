/*
 * Wraps a single Guid CommandeId; two instances are equal when their CommandeId values match.
 */
using System;

namespace DalvoNo.Portal.Contracts.Mobile;

public record SupprimerCommandeRequest(Guid CommandeId);
