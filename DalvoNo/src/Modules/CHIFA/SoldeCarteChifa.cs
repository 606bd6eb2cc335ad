namespace DalvoNo.Modules.CHIFA;

/// <summary>
/// Helper pur du module CHIFA, sans dépendance WPF ni base de données.
/// </summary>
public static class SoldeCarteChifa
{
    /// <summary>
    /// La somme des soldes du foyer fait foi dès qu'elle contient au moins un solde ;
    /// sinon on retombe sur le net à facturer. Un solde nul reste donc
    /// la somme officielle, jamais le net.
    /// <c>Sum</c> vide vaudrait 0, d'où le repli explicite pour une famille absente.
    /// </summary>
    public static decimal Calculer(IReadOnlyCollection<decimal> soldesDuFoyer, decimal netFacture)
        => soldesDuFoyer.Count == 0 ? netFacture : soldesDuFoyer.Sum();
}
