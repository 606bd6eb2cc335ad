using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.Taches.Reglementation;

namespace DalvoNo.Modules.Taches;

/// <summary>
/// La liste des veilleurs de tâches, construits à la main depuis un seul endroit.
/// </summary>
public static class VeilleursTaches
{
    /// <summary>
    /// The optional factory is passed only to the chronic-calls watcher; the others take no
    /// arguments. A new instance of each watcher is built on every call.
    /// </summary>
    public static IReadOnlyList<IVeilleurTaches> Tous(Func<ChifaOfficineContext?>? chifa = null)
    {
        return new IVeilleurTaches[]
        {
            new VeilleurInstances(),
            new VeilleurCaisses(),
            new VeilleurFournisseurs(),
            new VeilleurRejets(),
            new VeilleurRuptures(),
            new VeilleurManquants(),
            new VeilleurPeremptions(),
            new VeilleurEcheances(),
            new VeilleurDatesARenseigner(),
            new VeilleurAppelsChroniques(chifa),
        };
    }
}
