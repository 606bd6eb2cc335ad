namespace DalvoNo.Modules.CHIFA;

/// <summary>Action d'un <see cref="PlanRegularisation"/> sur la ligne de vente.</summary>
public enum ActionRegularisation
{
    Rien,
    Ajouter,
    Creer,
    Diminuer,
    Retirer
}
