namespace DalvoNo.Modules.Taches;

/// <summary>Origines d'une tâche, stockées en texte dans TacheSet.Origine.</summary>
public static class OriginesTache
{
    /// <summary>Créée par le moteur depuis un veilleur.</summary>
    public const string Regle = "Regle";
}

/// <summary>Priorités d'une tâche (TacheSet.Priorite, 0 à 2 : Normale, Haute, Urgente).</summary>
public static class PrioriteTache
{
    public const int Aucune = 0;
    public const int Normale = 0;
    public const int Haute = 1;
    public const int Urgente = 2;
}
