/*
 * Holds one Guid CommandeId, shaped like SupprimerCommandeRequest but a distinct type.
 */
using System;

namespace DalvoNo.Portal.Contracts.Mobile;

public record TransmettreCommandeRequest(Guid CommandeId);
