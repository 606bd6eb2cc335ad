namespace DalvoNo.Modules.Taches;

/// <summary>Ce que <see cref="RelancesTaches.Evaluer"/> décide pour une tâche.</summary>
public enum ActionRelance
{
    Aucune,
    /// <summary>Même valeur qu'<see cref="Aucune"/> (nom lu par le moteur).</summary>
    Rien = Aucune,
    Rappeler,
    OuvrirAEquipe,
    EscaladerTitulaire,
}
