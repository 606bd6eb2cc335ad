namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Body de requete du tableau de bord mobile: periode cle OU fenetre dates perso.
/// </summary>
public record DashboardRequest(
    PeriodeCle Periode,
    DateOnly? Du = null,
    DateOnly? Au = null,
    GranulariteMobile Granularite = GranulariteMobile.Jour
);
