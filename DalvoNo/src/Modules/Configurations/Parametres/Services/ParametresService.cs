/*
 * Reads and writes the first ParametreSet row and keeps ParametresCache in step with it, so
 * Current can be read synchronously after LoadAsync or SaveAsync.
 */
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Configurations.Parametres.Services;

public sealed class ParametresService : IParametresService
{
    private readonly Repository<ParametreSet> _repository;

    public ParametresService(Repository<ParametreSet> repository)
    {
        _repository = repository;
    }

    public ParametreSet Current => ParametresCache.Current;

    public async Task<ParametreSet> LoadAsync()
    {
        // An empty table gives a new unsaved set, which still goes into the cache.
        var parametres = await _repository.GetFirstOrDefaultAsync(p => true)
                         ?? new ParametreSet();
        ParametresCache.Set(parametres);
        return parametres;
    }

    public async Task SaveAsync(ParametreSet parametres)
    {
        if (parametres is null) return;
        if (parametres.Id == 0)
        {
            await _repository.AddAsync(parametres);
        }
        else
        {
            await _repository.UpdateAsync(parametres);
        }
        // The cache update and the signal happen only after the write succeeds; if the repository
        // throws, both are skipped.
        ParametresCache.Set(parametres);
        DalvoNo.Modules.CHIFA.Majoration.ParametresTueursActivityChanger.Signaler();
    }
}
