namespace DalvoNo.Modules.Core.Services;

/// <summary>
/// Travaux de démarrage remis à après l'affichage de la fenêtre principale (listener CHIFA,
/// hôtes d'agrégation...). Les modules les déposent pendant leur initialisation ;
/// l'application appelle <see cref="Demarrer"/> une fois le shell affiché, et ils s'exécutent
/// alors l'un après l'autre, hors du thread de l'interface. Un travail déposé après le
/// démarrage part aussitôt. L'échec d'un travail n'empêche pas les suivants ; il est signalé
/// par <see cref="Echec"/> (l'application le transmet au rapport d'incident).
/// </summary>
public static class DeferredStartup
{
    private static readonly object _verrou = new();
    private static readonly List<(string Nom, Action Travail)> _enAttente = new();
    private static Task _chaine = Task.CompletedTask;
    private static bool _demarre;

    /// <summary>Un travail différé a levé une exception : son nom et l'exception.</summary>
    public static event Action<string, Exception>? Echec;

    public static void Enqueue(string nom, Action travail)
    {
        if (travail is null) return;
        lock (_verrou)
        {
            if (!_demarre)
            {
                _enAttente.Add((nom, travail));
                return;
            }
            Chainer(nom, travail);
        }
    }

    /// <summary>Lance les travaux déposés ; la tâche rendue s'achève quand ils sont tous passés.</summary>
    public static Task Demarrer()
    {
        lock (_verrou)
        {
            if (!_demarre)
            {
                _demarre = true;
                foreach (var (nom, travail) in _enAttente) Chainer(nom, travail);
                _enAttente.Clear();
            }
            return _chaine;
        }
    }

    private static void Chainer(string nom, Action travail)
        => _chaine = _chaine.ContinueWith(_ => Executer(nom, travail), CancellationToken.None,
            TaskContinuationOptions.None, TaskScheduler.Default);

    private static void Executer(string nom, Action travail)
    {
        StartupTrace.Mark("différé : " + nom);
        try
        {
            travail();
        }
        catch (Exception ex)
        {
            StartupTrace.Mark($"différé : {nom} en échec ({ex.GetType().Name})");
            Echec?.Invoke(nom, ex);
        }
    }
}
