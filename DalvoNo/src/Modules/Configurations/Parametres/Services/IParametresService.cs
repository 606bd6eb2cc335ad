using DalvoNo.Models;

namespace DalvoNo.Modules.Configurations.Parametres.Services;

/// <summary>Les paramètres de l'officine (ligne unique ParametreSet), mis en cache à la lecture.</summary>
public interface IParametresService
{
    ParametreSet Current { get; }
    Task<ParametreSet> LoadAsync();
    Task SaveAsync(ParametreSet parametres);
}
