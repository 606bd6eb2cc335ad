/*
 * Immutable record carrying the new field values for the instance identified by InstanceId.
 */
using System;

namespace DalvoNo.Portal.Contracts.Mobile;

public record InstanceModifierRequest(
	int InstanceId,
	DateTime? DatePrevueSignature,
	DateTime? DateEcheance,
	string? MotifsInstance,
	bool EstDepannage,
	bool ManqueCachetMedecin,
	bool ManqueCachetHopital,
	bool ARature
);
