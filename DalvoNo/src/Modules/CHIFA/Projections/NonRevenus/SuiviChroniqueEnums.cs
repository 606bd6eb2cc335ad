namespace DalvoNo.Modules.CHIFA.Projections.NonRevenus;

/// <summary>Où en est l'appel d'un patient chronique non revenu.</summary>
public enum EtatSuiviChronique
{
    AContacter,
    Contacte,
    Classe,
}

/// <summary>Situation d'un patient chronique à la fin présumée de son traitement.</summary>
public enum SituationChronique
{
    PasRevenu,
    RevenuSansRenouveler,
    InstanceEnAttente,
}
