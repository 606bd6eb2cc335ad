/*
 * Pairs a Guid CommandeId with a StatutCommandeMobile value in one record.
 */
using System;

namespace DalvoNo.Portal.Contracts.Mobile;

public record CommandeStatutRequest(Guid CommandeId, StatutCommandeMobile Statut);
