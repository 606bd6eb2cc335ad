namespace DalvoNo.Modules.CHIFA.Historique;

/// <summary>
/// Où en est un traitement délivré : fin de la période couverte (délivrance + durée) et jours
/// qui restent au moment donné. Inconnue sans date ou sans durée.
/// </summary>
public readonly record struct CouvertureTraitement(bool Connue, DateTime Fin, int JoursRestants)
{
    public static CouvertureTraitement Calculer(DateTime? delivrance, int duree, DateTime maintenant)
    {
        if (delivrance is not { } debut || duree <= 0)
            return default;
        var fin = debut.Date.AddDays(duree);
        return new CouvertureTraitement(true, fin, (int)(fin - maintenant.Date).TotalDays);
    }
}
