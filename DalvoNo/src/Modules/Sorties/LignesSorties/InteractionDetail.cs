/*
 * Immutable positional record grouping the descriptive texts of one interaction with its
 * ContexteInteraction value.
 */
namespace DalvoNo.Modules.Sorties.LignesSorties;

using DalvoNo.Models.SyncMirror;

public sealed record InteractionDetail(
    string Description,
    string ConduiteATenir,
    string Mecanisme,
    string ConsequenceClinique,
    string Alternative,
    ContexteInteraction Contexte);
