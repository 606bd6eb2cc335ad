/*
 * Readonly value record pairing an interaction id with its severity.
 */
namespace DalvoNo.Modules.Sorties.LignesSorties;

using DalvoNo.Models.SyncMirror;

public readonly record struct InteractionPaire(int InteractionId, InteractionSeverity Severity);
