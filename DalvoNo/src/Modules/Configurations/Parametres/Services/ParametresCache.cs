using DalvoNo.Models;

namespace DalvoNo.Modules.Configurations.Parametres.Services;

/// <summary>
/// Cache statique des paramètres, mis à jour au chargement et à l'enregistrement.
/// Permet d'accéder aux paramètres de façon synchrone.
/// </summary>
public static class ParametresCache
{
    public static ParametreSet Current { get; private set; } = new();
    public static bool Charge { get; private set; }

    public static void Set(ParametreSet parametres)
    {
        // A null set is ignored, which leaves both the previous values and the Charge flag
        // unchanged.
        if (parametres is not null)
        {
            Current = parametres;
            Charge = true;
        }
    }
}
