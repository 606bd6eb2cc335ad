/*
 * Immutable record of one stock adjustment on a lot in a depot; Motif and Employe may be null.
 */
using System.Windows.Controls;
using DalvoNo.Core.UI;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Trace;

public sealed record AjustementSource(
    int Id,
    int LotId,
    int DepotId,
    DateTime Date,
    decimal QteDiff,
    TypeAjustementStock Type,
    string? Motif,
    string? Employe);
