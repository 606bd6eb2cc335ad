using System.IO;

namespace DalvoNo.Infrastructure.Detection;

/// <summary>
/// Couche fichiers de la détection de chiffrement : un <see cref="FileSystemWatcher"/> par racine
/// (sous-dossiers compris), chaque événement classé en signe (<see cref="DetecteurChiffrement.Classer"/>)
/// et jugé dans une <see cref="FenetreSignes"/> ; une attaque lève <see cref="AttaqueDetectee"/>.
/// Les écritures du programme lui-même (appâts reposés) sont annoncées et ne comptent pas.
/// </summary>
public sealed class SurveillanceFichiers : IDisposable
{
    /// <summary>Durée pendant laquelle les événements d'un chemin annoncé sont ignorés.</summary>
    private static readonly TimeSpan DelaiEcritureAnnoncee = TimeSpan.FromSeconds(5);

    private readonly IReadOnlyList<string> _racines;
    private readonly IReadOnlyList<string> _dossiers;
    private readonly ReglesDetection _regles;
    private readonly Func<DateTime> _horloge;
    private readonly FenetreSignes _fenetre;
    private readonly object _verrou = new();
    private readonly Dictionary<string, DateTime> _ecrituresAnnoncees = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<FileSystemWatcher> _observateurs = new();
    private readonly List<string> _racinesActives = new();

    /// <param name="racines">Dossiers observés (sans dossier imbriqué dans un autre).</param>
    /// <param name="dossiers">Tous les dossiers confiés, pour l'état : ceux couverts par une racine active sont rapportés actifs.</param>
    public SurveillanceFichiers(IEnumerable<string> racines, ReglesDetection regles, Func<DateTime> horloge, IEnumerable<string> dossiers = null)
    {
        _racines = (racines ?? Enumerable.Empty<string>()).ToList();
        _dossiers = (dossiers ?? _racines).ToList();
        _regles = regles ?? throw new ArgumentNullException(nameof(regles));
        _horloge = horloge ?? (() => DateTime.Now);
        _fenetre = new FenetreSignes(_regles);
    }

    /// <summary>Attaque jugée : le verdict et l'instant du signe qui l'a décidée.</summary>
    public event Action<VerdictDetection, DateTime> AttaqueDetectee;

    /// <summary>Erreur d'une observation (dossier disparu, droits...) ; la surveillance continue ailleurs.</summary>
    public event Action<string> Erreur;

    public long EvenementsRecus { get; private set; }
    public long SignesRetenus { get; private set; }
    public int Debordements { get; private set; }

    /// <summary>Dossiers confiés effectivement observés.</summary>
    public IReadOnlyList<string> DossiersActifs
    {
        get
        {
            lock (_verrou)
                return _dossiers.Where(d => _racinesActives.Any(r => EstSous(d, r))).ToList();
        }
    }

    /// <summary>Observe chaque racine existante ; une racine absente ou refusée est signalée par <see cref="Erreur"/>.</summary>
    public void Demarrer()
    {
        foreach (var racine in _racines)
        {
            try
            {
                if (!Directory.Exists(racine))
                {
                    Erreur?.Invoke("dossier absent : " + racine);
                    continue;
                }
                var observateur = new FileSystemWatcher(racine)
                {
                    IncludeSubdirectories = true,
                    InternalBufferSize = 64 * 1024,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
                };
                observateur.Created += (_, e) => Signaler(EvenementFichier.Cree(_horloge(), e.FullPath));
                observateur.Changed += (_, e) => Signaler(EvenementFichier.Modifie(_horloge(), e.FullPath));
                observateur.Deleted += (_, e) => Signaler(EvenementFichier.Supprime(_horloge(), e.FullPath));
                observateur.Renamed += (_, e) => Signaler(EvenementFichier.Renomme(_horloge(), e.OldFullPath, e.FullPath));
                var racineObservee = racine;
                observateur.Error += (_, e) =>
                {
                    if (e.GetException() is InternalBufferOverflowException)
                        Signaler(EvenementFichier.Debordement(_horloge(), racineObservee));
                    else
                        Erreur?.Invoke($"{racineObservee} : {e.GetException()?.Message}");
                };
                observateur.EnableRaisingEvents = true;
                lock (_verrou)
                {
                    _observateurs.Add(observateur);
                    _racinesActives.Add(racine);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or PlatformNotSupportedException)
            {
                Erreur?.Invoke($"{racine} : {ex.Message}");
            }
        }
    }

    /// <summary>Annonce une écriture du programme sur ce chemin : ses événements des prochaines secondes sont ignorés.</summary>
    public void AnnoncerEcriture(string chemin)
    {
        if (string.IsNullOrEmpty(chemin)) return;
        lock (_verrou) _ecrituresAnnoncees[chemin] = _horloge() + DelaiEcritureAnnoncee;
    }

    /// <summary>Traite un événement (des observateurs, ou injecté : appât trouvé altéré au démarrage).</summary>
    public void Signaler(EvenementFichier evenement)
    {
        if (evenement is null) return;
        VerdictDetection verdict;
        lock (_verrou)
        {
            EvenementsRecus++;
            if (EstAnnonce(evenement)) return;
            var signe = DetecteurChiffrement.Classer(evenement, _regles);
            if (signe is null) return;
            SignesRetenus++;
            if (signe.Type == TypeSigne.Debordement) Debordements++;
            verdict = _fenetre.Ajouter(signe);
        }
        if (verdict.Attaque) AttaqueDetectee?.Invoke(verdict, evenement.Instant);
    }

    private bool EstAnnonce(EvenementFichier e)
    {
        foreach (var chemin in new[] { e.Chemin, e.AncienChemin })
        {
            if (chemin is null || !_ecrituresAnnoncees.TryGetValue(chemin, out var jusqua)) continue;
            if (e.Instant <= jusqua) return true;
            _ecrituresAnnoncees.Remove(chemin);
        }
        return false;
    }

    private static bool EstSous(string dossier, string racine)
    {
        var d = dossier.Replace('/', '\\').TrimEnd('\\');
        var r = racine.Replace('/', '\\').TrimEnd('\\');
        return string.Equals(d, r, StringComparison.OrdinalIgnoreCase)
               || d.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        lock (_verrou)
        {
            foreach (var o in _observateurs)
            {
                o.EnableRaisingEvents = false;
                o.Dispose();
            }
            _observateurs.Clear();
            _racinesActives.Clear();
        }
    }
}
