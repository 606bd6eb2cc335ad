namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>Vue administrateur : une officine, son total IA de l'année, son état de dépassement et sa consommation par opération.</summary>
public record AdminQuotasOfficineDto(
    Guid PharmacieId,
    string Nom,
    int TotalAn,
    bool EnDepassement,
    IReadOnlyList<AdminConsommationIADto> Consommation);
