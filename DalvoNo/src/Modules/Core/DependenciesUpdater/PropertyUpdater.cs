using System.Collections.Concurrent;
using System.Reflection;

namespace DalvoNo.Modules.Core.DependenciesUpdater;

/// <summary>
/// Recalcul des propriétés dérivées d'une entité : quand une propriété source change,
/// <see cref="Update"/> recalcule, avec <see cref="Functions"/>, chaque propriété que
/// <see cref="DependencyGraph"/> lui associe et l'écrit sur l'entité. Une valeur écrite
/// relance la notification de l'entité, donc la chaîne suit le graphe de proche en proche ;
/// une valeur inchangée n'est pas réécrite, ce qui arrête la chaîne.
/// </summary>
public abstract class PropertyUpdater<T> where T : class
{
    /// <summary>
    /// Formules par nom de propriété dérivée, communes à toutes les entités du type
    /// (posées par le constructeur de l'updater concret).
    /// </summary>
    public static Dictionary<string, Func<T, decimal>> Functions { get; protected set; } = new();

    /// <summary>Propriété source → propriétés dérivées à recalculer.</summary>
    protected abstract Dictionary<string, List<string>> DependencyGraph { get; }

    private static readonly ConcurrentDictionary<(Type, string), PropertyInfo?> _proprietes = new();

    /// <summary>Vrai pendant que <see cref="Update"/> écrit des propriétés dérivées.</summary>
    public bool IsUpdating { get; private set; }

    public void Update(T entity, string? propertyName)
    {
        if (entity is null || string.IsNullOrEmpty(propertyName)) return;
        if (!DependencyGraph.TryGetValue(propertyName, out var dependantes)) return;

        var avant = IsUpdating;
        IsUpdating = true;
        try { Ecrire(entity, dependantes); }
        finally { IsUpdating = avant; }
    }

    private void Ecrire(T entity, List<string> dependantes)
    {
        foreach (var nom in dependantes)
        {
            if (!Functions.TryGetValue(nom, out var formule)) continue;

            var propriete = _proprietes.GetOrAdd((entity.GetType(), nom),
                cle => cle.Item1.GetProperty(cle.Item2, BindingFlags.Public | BindingFlags.Instance));
            if (propriete is null || !propriete.CanWrite) continue;

            var valeur = formule(entity);
            var cible = Nullable.GetUnderlyingType(propriete.PropertyType) ?? propriete.PropertyType;
            object ecrite = cible == typeof(decimal) ? valeur : Convert.ChangeType(valeur, cible);
            if (Equals(propriete.GetValue(entity), ecrite)) continue;
            propriete.SetValue(entity, ecrite);
        }
    }
}
