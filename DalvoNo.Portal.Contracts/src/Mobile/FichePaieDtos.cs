namespace DalvoNo.Portal.Contracts.Mobile
{
    /// <summary>
    /// DTO pour une fiche de paie
    /// </summary>
    public record FichePaieDto(
        int Id,
        int EmployeId,
        string EmployeNomComplet,
        int Mois,
        int Annee,
        decimal SalaireDeBase,
        int NbrHeuresSup50,
        int NbrHeuresSup75,
        decimal HeuresSup,
        decimal PrimeRisque,
        decimal PrimeCaisse,
        decimal PrimePanier,
        decimal PrimeTransport,
        decimal RetenueAbsence,
        decimal Avance,
        decimal SalaireBrut,
        decimal RetenueSS,
        decimal Irg,
        decimal SalaireNet
    );

    /// <summary>
    /// Request: liste des fiches de paie avec filtres
    /// </summary>
    public record FichesPaieListRequest(
        int? EmployeId = null,
        int? Annee = null,
        int? Mois = null
    );

    /// <summary>
    /// Request: détail d'une fiche de paie
    /// </summary>
    public record FichePaieDetailRequest(
        int FichePaieId
    );
}
