namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Résumé du fichier d'alerte : seulement les totaux par type.
/// </summary>
public record AlertesMobileDto(
    int Ruptures,
    int LotsPerimes,
    int LotsProchesPeremption,
    int RejetsChifaAcorriger,
    int FacturesFournisseurEchues,
    int ClientsEchus,
    int InstancesEchues,
    DateTime CalculeLeUtc)
{
    /// <summary>
    /// Total des alertes toutes catégories comprises.
    /// </summary>
    public int Total => Ruptures + LotsPerimes + LotsProchesPeremption
        + RejetsChifaAcorriger + FacturesFournisseurEchues + ClientsEchus + InstancesEchues;
}
