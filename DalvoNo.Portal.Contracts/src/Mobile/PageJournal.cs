using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Enveloppe de page pour le Journal des Ventes. <c>CalculeLeUtc</c> indique l'instant
/// (UTC) du calcul des données de la page.
/// </summary>
public record PageJournal<T>(
    IReadOnlyList<T> Lignes,
    int Total,
    int Page,
    int TaillePage,
    DateTime CalculeLeUtc)
{
    /// <summary>
    /// A zero or negative page size yields zero pages instead of dividing by zero; e.g. Total 101,
    /// TaillePage 50 gives 3.
    /// </summary>
    public int NbPages => TaillePage <= 0 ? 0 : (int)Math.Ceiling(Total / (double)TaillePage);
}
