namespace DalvoNo.Infrastructure.Detection;

/// <summary>Type de l'événement de fichier surveillé.</summary>
public enum TypeEvenementFichier
{
    Modifie,
    Cree,
    Renomme,
    Supprime,

    /// <summary>Le tampon du <c>FileSystemWatcher</c> a débordé : des événements ont été perdus.</summary>
    Debordement
}

/// <summary>
/// Un événement de fichier remonté par la surveillance. Le chemin est celui de la <b>destination</b> ;
/// pour un renommage, <see cref="AncienChemin"/> porte la source.
/// </summary>
public sealed record EvenementFichier(DateTime Instant, TypeEvenementFichier Type, string Chemin, string AncienChemin = null)
{
    /// <summary>
    /// For every type but a rename, AncienChemin stays null.
    /// </summary>
    public static EvenementFichier Cree(DateTime instant, string chemin) => new(instant, TypeEvenementFichier.Cree, chemin);
    public static EvenementFichier Modifie(DateTime instant, string chemin) => new(instant, TypeEvenementFichier.Modifie, chemin);
    public static EvenementFichier Renomme(DateTime instant, string ancien, string nouveau) => new(instant, TypeEvenementFichier.Renomme, nouveau, ancien);
    public static EvenementFichier Supprime(DateTime instant, string chemin) => new(instant, TypeEvenementFichier.Supprime, chemin);
    /// <summary>
    /// For an overflow, Chemin holds the watched root, not a file.
    /// </summary>
    public static EvenementFichier Debordement(DateTime instant, string racine) => new(instant, TypeEvenementFichier.Debordement, racine);
}
