namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>Consommation d'UNE opération de l'IHM Réglages pour la période courante, avec ses plafonds et un indicateur de dépassement (Jour/Mois/An).</summary>
public record AdminConsommationIADto(
    string Operation, string OperationLibelle, int Jour, int Mois, int An,
    int? PlafondJour, int? PlafondMois, int? PlafondAn,
    bool DepasseJour, bool DepasseMois, bool DepasseAn);
