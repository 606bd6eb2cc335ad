using System;

namespace DalvoNo.Models;

/// <summary>
/// Réglage de l'alerte « factures non importées ». Ligne unique : cf. <see cref="IdUnique"/>.
/// </summary>
public class AlerteFacturesNonImporteesSet
{
    /// <summary>Id de la ligne de réglage unique (singleton logique).</summary>
    public const int IdUnique = 1;
    /// <summary>
    /// Default look-back window, in days, for invoices checked by this alert.
    /// </summary>
    public const int PeriodeJoursParDefaut = 30;

    public int Id { get; set; } = IdUnique;

    /// <summary>
    /// On by default, unlike the other alerts, and sent both by Telegram and by push.
    /// </summary>
    public bool Actif { get; set; } = true;

    public bool ParTelegram { get; set; } = true;

    public bool ParPush { get; set; } = true;

    /// <summary>
    /// Ne regarde que les factures de moins de X jours.
    /// </summary>
    public int PeriodeJours { get; set; } = PeriodeJoursParDefaut;

    public DateTime ModifieLe { get; set; } = DateTime.Now;
}
