/*
 * Immutable record tying a message to a lot by both its id and code.
 */
using System.Windows.Controls;
using DalvoNo.Core.UI;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Trace;

public sealed record AnomalieTrace(int LotId, string LotCode, string Message);
