using System.Collections.ObjectModel;

namespace DalvoNo.Modules.CHIFA;

/// <summary>
/// Formes starts with the defaults, so bindings have values before the database list arrives.
/// </summary>
public static class FormesPosologieCache
{
    private static readonly string[] ValeursParDefaut =
    {
        "Comprimé(s)", "Bouffée(s)", "Gélule(s)", "Sachet(s)", "Ampoule(s)", "Gouttes(s)", "ml",
    };
    public static ObservableCollection<string> Formes { get; } = new(ValeursParDefaut);
    private static bool _chargee;

    public static async Task InitialiserAsync(ChifaMedicamentRepository repository)
    {
        // The flag is set before the await, so concurrent calls do not start a second load.
        if (_chargee) return;   // lance au plus une fois
        _chargee = true;
        try
        {
            var lus = await repository.GetFormesPosologieAsync();
            // An empty result keeps the defaults and does not clear the flag, so it is not
            // retried.
            if (lus.Count == 0) return;   // liste intacte si la lecture ne renvoie rien
            Formes.Clear();
            foreach (var f in lus) Formes.Add(f);
        }
        catch
        {
            // After an exception the next call tries the load again; the defaults stay in place.
            _chargee = false;   // reessai au prochain acces si le chargement a rate
        }
    }
}
