namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>Signale l'enregistrement des paramètres (dont l'affichage des produits tueurs) aux écrans CHIFA ouverts.</summary>
public static class ParametresTueursActivityChanger
{
    public static event Action? SauvegardeEnregistree;

    public static void Signaler() => SauvegardeEnregistree?.Invoke();
}
