/*
 * Immutable view-name and id pair; a non-null MouvementTrace.Ouvrir makes PeutOuvrir true.
 */
using System.Windows.Controls;
using DalvoNo.Core.UI;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Trace;

public sealed record PieceCible(string Vue, int Id);
