namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Pagination des listes de journal.</summary>
public static class JournalConventions
{
    /// <summary>
    /// Requested page sizes are expected to fall between 1 and TaillePageMax; with no size given,
    /// 50 rows per page are served.
    /// </summary>
    public const int TaillePageDefaut = 50;
    public const int TaillePageMax = 200;
}

/// <summary>Origine des données servies : lecture directe ou snapshot.</summary>
public enum OrigineDonnees
{
    /// <summary>
    /// Instantane marks data served from a snapshot, which can lag behind the database.
    /// </summary>
    Live,
    Instantane
}

public enum PeriodeCle
{
    /// <summary>
    /// Personnalise needs explicit bounds; the other periods follow from the period itself.
    /// </summary>
    Jour,
    Semaine,
    Mois,
    Annee,
    Personnalise,

    // Other names of the members above, as the agent spells them; written on the wire under the first name.
    AujourdHui = Jour,
    Personnalisee = Personnalise,
}

public enum GranulariteMobile
{
    Jour,
    Semaine,
    Mois,
    Trimestre,
    Annee,

    // Appended (numbers of the members above unchanged): names the agent uses.
    Heure,
}

/// <summary>Permissions de lecture des totaux.</summary>
public static class PermissionsTotaux
{
    /// <summary>
    /// Each permission is formed as a subject plus Action, for example "TotauxEntrees" with "Read".
    /// </summary>
    public const string Entrees = "TotauxEntrees";
    public const string Sorties = "TotauxSorties";
    public const string Action = "Read";
}
