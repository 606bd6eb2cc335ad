using System;
using DalvoNo.Core.Licensing;

namespace DalvoNo.Modules.Core.Services;

/// <summary>
/// Disponibilité d'une mise à jour Velopack <b>au regard du droit de l'officine</b> :
/// une version que l'officine n'a pas le droit d'installer est <b>signalée</b>.
/// État en mémoire seulement : rien n'est persisté.
/// </summary>
public static class MiseAJourReservee
{
    /// <summary>Version disponible non installable par cette officine ; <c>null</c> tant qu'aucune n'a été signalée.</summary>
    public static string? VersionDisponible { get; private set; }

    /// <summary>Date de référence du signalement, ou <c>null</c>.</summary>
    public static DateTime? DateReference { get; private set; }

    /// <summary>Levée si l'état du signalement change (consommé par les écrans ouverts).</summary>
    public static event Action? Changee;

    /// <summary>Déclare (ou efface avec <c>null</c>) la version disponible non installable.</summary>
    public static void Signaler(string? version, DateTime? dateReference = null)
    {
        // Both values are replaced together, so signalling without a date clears any earlier
        // reference date. Subscribers are notified even when nothing changed.
        VersionDisponible = version;
        DateReference = dateReference;
        Changee?.Invoke();
    }

    /// <summary>
    /// Droit aux mises à jour évalué au plus tard de la date du jour et de la date de
    /// référence signalée.
    /// </summary>
    public static bool MisesAJourInclusesMaintenant()
    {
        var aujourdHui = DateTime.Today;
        // The later of today and the reference date is used. A reference date in the future
        // therefore judges the right as of that date, while a past one never moves the check
        // backwards.
        if (DateReference is { } reference && reference.Date > aujourdHui)
        {
            aujourdHui = reference.Date;
        }
        return FormuleOfficine.MisesAJourInclusesAu(aujourdHui);
    }

    /// <summary>
    /// Bandeau de l'accueil (titre, message) ; <c>null</c> quand aucune version n'est signalée.
    /// </summary>
    public static (string Titre, string Message)? Bandeau(string? version, bool misesAJourIncluses, DateTime? finServiceApresVente = null)
    {
        if (version is null)
        {
            return null;
        }

        // With no end date, the banner says "à renouveler" instead of a date.
        return misesAJourIncluses
            ? ("Version " + version + " disponible — redémarrez DalvoNo",
               "La version " + version + " est prête : elle s'installera au prochain démarrage de DalvoNo.")
            : ($"Version {version} disponible — service après-vente {(finServiceApresVente is { } a ? $"échu le {a:dd/MM/yyyy}" : "à renouveler")}",
               "La version " + version + " de DalvoNo est disponible, mais les mises à jour sont réservées au service "
               + "après-vente, qui " + (finServiceApresVente is { } b ? $"a pris fin le {b:dd/MM/yyyy} pour cette officine. " : "n'est plus en cours pour cette officine. ")
               + "Le logiciel continue de fonctionner normalement. Cliquez pour voir les tarifs sur soldavo.example, ou contactez SoldaVo pour le renouveler.");
    }
}
