namespace DalvoNo.Modules.CHIFA;

/// <summary>Éligibilité d'un bénéficiaire à une nouvelle délivrance.</summary>
public enum StatutEligibilite
{
    Inconnu,
    Eligible,
    TraitementEnCours,
}
