using System;
using System.Collections.Generic;

namespace DalvoNo.Models;

/// <summary>
/// Regle de notification eligible a un envoi planifie. Le declenchement n'est jamais
/// synchrone avec l'action : c'est le <c>NotificationScheduler</c> qui evalue.
/// </summary>
public class NotificationRegleSet
{
    /// <summary>
    /// Primary key; the Cibles rows point back here through
    /// NotificationRegleCibleSet.NotificationRegleSetId.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// One rule per trigger kind; Periodicite tells a recurring report from an alert.
    /// </summary>
    public TypeRegleNotification Type { get; set; }

    /// <summary>
    /// An inactive rule keeps its settings and targets but is skipped by the scheduler.
    /// </summary>
    public bool Actif { get; set; }

    /// <summary>
    /// Envoi en push quasi-immediat au declenchement (stocks critiques).
    /// </summary>
    public bool ParPush { get; set; }

    /// <summary>
    /// Canal Telegram actif pour cette règle (par défaut true à la création).
    /// Indépendant de <c>ParPush</c>.
    /// </summary>
    public bool ParTelegram { get; set; } = true;

    /// <summary>
    /// Heure d'envoi locale du rapport periodique (0 a 23). Sans effet en push.
    /// Valeur par défaut : 20h.
    /// </summary>
    public int HeureEnvoi { get; set; } = 20;

    /// <summary>
    /// Periodicite d'un rapport recurrent. <c>null</c> pour les alertes (declenchees des que
    /// la condition est vraie).
    /// </summary>
    public PeriodiciteRapport? Periodicite { get; set; }

    /// <summary>
    /// Horizon jusqu'au quel le rapport de cette règle a déjà été livré.
    /// <c>null</c> = jamais livré.
    /// </summary>
    public DateTime? DerniereFinRapportee { get; set; }

    /// <summary>
    /// Seuil remplace par l'utilisateur dans l'ecran Notifications.
    /// </summary>
    public decimal? SeuilPersonnalise { get; set; }

    /// <summary>
    /// Set when the rule is created; ModifieLe stays null until the first change.
    /// </summary>
    public DateTime CreeLe { get; set; }

    public DateTime? ModifieLe { get; set; }

    /// <summary>
    /// Cibles de la règle (utilisateurs et groupes).
    /// </summary>
    public ICollection<NotificationRegleCibleSet> Cibles { get; set; } = new List<NotificationRegleCibleSet>();
}
