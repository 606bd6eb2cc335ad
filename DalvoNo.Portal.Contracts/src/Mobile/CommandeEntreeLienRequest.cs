/*
 * Positional record pairing a Guid CommandeId with an integer EntreeId.
 */
using System;

namespace DalvoNo.Portal.Contracts.Mobile;

public record CommandeEntreeLienRequest(Guid CommandeId, int EntreeId);
