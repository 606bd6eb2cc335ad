namespace DalvoNo.Modules.Produits.Marges;

/// <summary>
/// Statut d'une marge à la réception, du plus normal au plus grave : tout statut déclaré après
/// <see cref="Normale"/> est une anomalie (AnalyseMarge.EstAnomalie).
/// </summary>
public enum StatutMarge
{
    Normale,
    SousHabituelle,
    SousMinimum,
    CoutInconnu,
    Nulle,
    Negative
}
