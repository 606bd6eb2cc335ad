namespace DalvoNo.Modules.Statistiques.MargesEntrees;

/// <summary>Filtre de statut de marge des lots affichés.</summary>
public enum FiltreStatutMarge
{
    Anomalies,
    NegativesEtNulles,
    Negatives,
    Nulles,
    SousMinimum,
    SousHabituelle,
    Toutes
}
