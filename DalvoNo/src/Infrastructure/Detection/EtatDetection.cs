namespace DalvoNo.Infrastructure.Detection;

/// <summary>
/// État de la surveillance, écrit dans le dossier d'état (<see cref="DossierDetection.Dossier"/>) :
/// il permet de juger qu'elle tourne.
/// </summary>
public sealed class EtatDetection
{
    /// <summary>Au-delà de ce délai sans écriture de l'état, la surveillance est jugée arrêtée.</summary>
    public static readonly TimeSpan BattementMax = TimeSpan.FromMinutes(15);

    /// <summary>Début de la surveillance.</summary>
    public DateTime DemarreLe { get; set; }

    /// <summary>Instant de la dernière écriture de l'état (voir <see cref="EstVivante"/>).</summary>
    public DateTime DerniereVieLe { get; set; }

    /// <summary>Dossiers effectivement surveillés (voir <see cref="DossiersDetection.Resoudre"/>).</summary>
    public List<string> DossiersSurveilles { get; set; } = new();

    /// <summary>Appâts posés (voir <see cref="AppatsEnPlace"/>).</summary>
    public List<Appat> Appats { get; set; } = new();

    /// <summary>Appâts attendus (dossiers surveillés × <c>AppatsDetection.Extensions.Length</c>).</summary>
    public int AppatsAttendus { get; set; }

    /// <summary>Appâts en place.</summary>
    public int AppatsEnPlace { get; set; }

    /// <summary>Événements de fichiers reçus.</summary>
    public long EvenementsRecus { get; set; }

    /// <summary>Événements retenus pour l'analyse.</summary>
    public long SignesRetenus { get; set; }

    /// <summary>Débordements de tampon FileSystemWatcher cumulés.</summary>
    public int Debordements { get; set; }

    /// <summary>Dernière erreur rencontrée par la surveillance.</summary>
    public string DerniereErreur { get; set; }

    /// <summary>Vrai si l'état a été écrit depuis au plus <see cref="BattementMax"/> à <paramref name="maintenant"/>.</summary>
    public bool EstVivante(DateTime maintenant) => maintenant - DerniereVieLe <= BattementMax;
}
