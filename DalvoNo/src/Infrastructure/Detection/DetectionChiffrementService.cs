using System.Collections.Concurrent;
using DalvoNo.Models;

namespace DalvoNo.Infrastructure.Detection;

/// <summary>
/// Détection d'un chiffrement massif de fichiers (rançongiciel probable).
/// <para>
/// Les dossiers confiés sont surveillés (<see cref="SurveillanceFichiers"/>) et des
/// <see cref="AppatsDetection">appâts</see> y sont posés puis contrôlés.
/// </para>
/// <para>
/// Sur attaque, l'incident (<see cref="IncidentDetection"/>) est écrit dans le dossier d'état
/// (<see cref="DossierDetection"/>) et une alerte est émise une fois par incident.
/// </para>
/// </summary>
public sealed class DetectionChiffrementService : IDisposable
{
    /// <summary>Émetteur d'alerte déclenché sur l'attaque : <c>(entête, lignes, clé d'unicité)</c> → alerte déposée. Lève une exception en cas d'échec.</summary>
    public delegate Task Alerteur(string entete, IReadOnlyList<string> lignes, string cleUnicite);

    private readonly Alerteur _alerter;
    private readonly Func<DateTime> _horloge;
    private readonly object _verrou = new();
    private readonly string _poste;

    private PlanSurveillance _plan;
    private SurveillanceFichiers _surveillance;
    private ReglesDetection _regles;
    private readonly List<Appat> _appats = new();
    private DateTime _demarreLe;
    private IncidentDetection _incident;
    private string _derniereErreur;

    public DetectionChiffrementService(Alerteur alerter, string poste = null, Func<DateTime> horloge = null)
    {
        _alerter = alerter ?? throw new ArgumentNullException(nameof(alerter));
        _horloge = horloge ?? (() => DateTime.Now);
        _poste = string.IsNullOrWhiteSpace(poste) ? Environment.MachineName : poste;
    }

    /// <summary>Incident ouvert (null si aucun).</summary>
    public IncidentDetection Incident { get { lock (_verrou) return _incident; } }

    /// <summary>Surveillance en cours (null avant <see cref="Demarrer"/>).</summary>
    public SurveillanceFichiers Surveillance => _surveillance;

    /// <summary>Appâts en cours de contrôle (poste courant).</summary>
    public IReadOnlyList<Appat> Appats => _appats;

    /// <summary>
    /// Démarre la surveillance des fichiers, relève puis pose les <see cref="AppatsDetection">appâts</see>
    /// et publie l'état du poste. Le plan de surveillance et les règles de base peuvent être imposés ;
    /// sinon <see cref="DossiersDetection.Resoudre"/> et des règles par défaut. Un incident encore ouvert
    /// (<see cref="DossierDetection.LireIncident"/>) est repris.
    /// </summary>
    public void Demarrer(PlanSurveillance plan = null, ReglesDetection reglesDeBase = null)
    {
        var maintenant = _horloge();
        _demarreLe = maintenant;
        try { DossierDetection.Assurer(); } catch (Exception ex) { _derniereErreur = "dossier d'état : " + ex.Message; }

        _plan = plan ?? DossiersDetection.Resoudre();
        // Only an incident still open is taken back, so a new attack reuses its Id and is not
        // alerted again; a closed or unreadable file gives null and the next attack opens a new
        // incident.
        _incident = DossierDetection.LireIncident() is { EstOuvert: true } deja ? deja : null;
        if (_incident != null) DossierDetection.Journaliser($"Incident {_incident.Id} toujours ouvert au démarrage (depuis {_incident.OuvertLe:dd/MM HH:mm}).");

        var appatsAltereEnLigne = new List<string>();
        // Demarrer may run again; clearing avoids keeping the previous run's decoys alongside the
        // new ones.
        _appats.Clear();
        foreach (var dossier in _plan.Dossiers)
        {
            // Relevé AVANT pose : un appât déjà altéré est signalé comme une attaque.
            foreach (var chemin in AppatsDetection.CheminsPour(dossier))
            {
                // The fingerprint is computed from the expected content, so any decoy whose file
                // differs is read as altered before Poser rewrites it and hides the change.
                var empreinte = AppatsDetection.EmpreinteDe(AppatsDetection.Contenu(chemin));
                if (AppatsDetection.Verifier(chemin, empreinte) == EtatAppat.Modifie) appatsAltereEnLigne.Add(chemin);
            }

            _appats.AddRange(AppatsDetection.Poser(dossier, maintenant, DossierDetection.Journaliser));
        }

        var racines = _plan.Dossiers;

        // Règles copiées des règles de base (sans les modifier), complétées des exclus du plan et des appâts posés.
        var globales = reglesDeBase ?? new ReglesDetection();
        // A new rules object so the caller's base rules are never changed; exclusions combine the
        // plan's and the base ones, and the decoy set is case-insensitive like Windows paths.
        _regles = new ReglesDetection
        {
            FenetreRafale = globales.FenetreRafale,
            SeuilRafale = globales.SeuilRafale,
            FenetreNotes = globales.FenetreNotes,
            SeuilDossiersNotes = globales.SeuilDossiersNotes,
            DossiersExclus = _plan.Exclus.Concat(globales.DossiersExclus ?? Array.Empty<string>()).ToList(),
            Appats = new HashSet<string>(_appats.Select(a => a.Chemin), StringComparer.OrdinalIgnoreCase),
        };

        if (_surveillance != null)
        {
            _surveillance.AttaqueDetectee -= SurAttaque;
            _surveillance.Dispose();
        }

        // Racines drops nested folders so one watcher covers each tree; the full list is still
        // passed for reporting.
        _surveillance = new SurveillanceFichiers(DossiersDetection.Racines(racines), _regles, _horloge, racines);
        // Handlers are attached before Demarrer so no early event is missed.
        _surveillance.AttaqueDetectee += SurAttaque;
        _surveillance.Erreur += m => { _derniereErreur = m; DossierDetection.Journaliser("Surveillance : " + m); };
        _surveillance.Demarrer();

        DossierDetection.Journaliser(
            $"Surveillance armée sur {_surveillance.DossiersActifs.Count} dossier(s) : {string.Join(" ; ", _surveillance.DossiersActifs)} " +
            $"— {_appats.Count} appât(s), exclus : {string.Join(" ; ", _regles.DossiersExclus)}.");

        // Appât déjà altéré au démarrage = attaque passée, même si le présent est propre.
        foreach (var chemin in appatsAltereEnLigne)
            _surveillance.Signaler(EvenementFichier.Modifie(maintenant, chemin));

        // Written last so the state reflects the active folders and decoys of this start.
        EcrireEtat(maintenant);
    }

    /// <summary>
    /// Passe périodique : contrôle les appâts (modifié → signe d'attaque, puis reposé ; absent ou
    /// illisible → reposé), redépose une alerte non déposée, clôt l'incident resté sans signe
    /// <see cref="DossierDetection.ClotureAutomatique"/>, puis publie l'état. Retourne le bilan (vide si rien).
    /// </summary>
    public async Task<string> PasserAsync(DateTime maintenant, CancellationToken ct = default)
    {
        var faits = new List<string>();
        var enPlace = 0;
        // Only an incident open before this pass has its alert redeposited: a new one is alerting.
        var incident = Incident;
        foreach (var appat in _appats.ToList())
        {
            ct.ThrowIfCancellationRequested();
            var etat = AppatsDetection.Verifier(appat.Chemin, appat.Empreinte);
            if (etat == EtatAppat.Intact) { enPlace++; continue; }
            if (etat == EtatAppat.Modifie) _surveillance?.Signaler(EvenementFichier.Modifie(maintenant, appat.Chemin));
            if (Reposer(appat, maintenant)) enPlace++;
            faits.Add($"appât {etat} reposé : {appat.Chemin}");
        }
        if (incident is { AlerteEnvoyeeLe: null })
        {
            await AlerterAsync(incident, maintenant).ConfigureAwait(false);
            faits.Add("alerte de l'incident " + incident.Id + " redéposée");
        }
        else if (incident != null && maintenant - incident.DernierSigneLe > DossierDetection.ClotureAutomatique)
        {
            lock (_verrou) _incident = null;
            DossierDetection.CloreIncident(incident, maintenant, "aucun signe nouveau");
            faits.Add("incident " + incident.Id + " clos");
        }
        EcrireEtat(maintenant, enPlace);
        return string.Join(" ; ", faits);
    }

    /// <summary>Re-pose un appât : annonce l'écriture à la surveillance, puis écrit l'appât. <c>true</c> si posé.</summary>
    private bool Reposer(Appat appat, DateTime maintenant)
    {
        // Écriture du programme lui-même : annoncée pour ne pas être comptée comme un signe d'attaque.
        _surveillance?.AnnoncerEcriture(appat.Chemin);
        // Poser rewrites every decoy of the folder; success means the list it returns contains
        // this path.
        return AppatsDetection.Poser(DetecteurChiffrement.DossierDe(appat.Chemin), maintenant, DossierDetection.Journaliser)
            .Any(a => string.Equals(a.Chemin, appat.Chemin, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Attaque confirmée par la couche fichiers : (ré)écrit l'incident et prévient — une fois par incident.</summary>
    private void SurAttaque(VerdictDetection verdict, DateTime quand)
    {
        IncidentDetection incident;
        bool premierSigne;
        // The lock makes "first sign" and incident creation one step, so two concurrent verdicts
        // cannot both open an incident or both alert.
        lock (_verrou)
        {
            premierSigne = _incident == null;
            // The Id has second precision from the first sign's time, e.g. 2024-03-05 14:07:09
            // gives "20240305-140709".
            _incident ??= new IncidentDetection { Id = quand.ToString("yyyyMMdd-HHmmss"), OuvertLe = quand, Poste = _poste, DernierSigneLe = quand };
            _incident.AjouterSignes(verdict.Signes, quand);
            incident = _incident;
        }

        // Written outside the lock: the file write is serialised by DossierDetection's own lock,
        // and a failure only records the error so detection continues.
        try { DossierDetection.EcrireIncident(incident); }
        catch (Exception ex) { _derniereErreur = "incident.json : " + ex.Message; }
        DossierDetection.Journaliser((premierSigne ? "ATTAQUE DÉTECTÉE — " : "signes supplémentaires — ") + string.Join(" | ", verdict.Signes));

        // Only the first sign of an incident alerts; the send runs on the thread pool so the
        // watcher callback is not held up by the network.
        if (premierSigne) _ = Task.Run(() => AlerterAsync(incident, quand));
    }

    /// <summary>Prévient via l'<see cref="Alerteur"/> et consigne l'envoi dans l'incident ; un échec est journalisé.</summary>
    private async Task AlerterAsync(IncidentDetection incident, DateTime maintenant)
    {
        try
        {
            await _alerter("🚨 ALERTE — chiffrement de fichiers détecté (rançongiciel probable)",
                MessageAlerteChiffrement.Lignes(incident, maintenant, 8), MessageAlerteChiffrement.CleAlerte(incident)).ConfigureAwait(false);
            // Set under the same lock as SurAttaque's changes to the shared incident object.
            lock (_verrou) incident.AlerteEnvoyeeLe = maintenant;
            DossierDetection.EcrireIncident(incident);
            DossierDetection.Journaliser("Alerte déposée (Telegram) pour l'incident " + incident.Id + ".");
        }
        catch (Exception ex)
        {
            _derniereErreur = "alerte : " + ex.Message;
            DossierDetection.Journaliser("Alerte NON déposée (" + ex.Message + ") — nouvel essai à la prochaine passe.");
        }
    }

    private void EcrireEtat(DateTime maintenant, int? enPlace = null)
    {
        try
        {
            DossierDetection.EcrireEtat(new EtatDetection
            {
                DemarreLe = _demarreLe,
                DerniereVieLe = maintenant,
                DossiersSurveilles = _surveillance?.DossiersActifs.ToList() ?? new List<string>(),
                Appats = _appats.ToList(),
                AppatsAttendus = (_plan?.Dossiers.Count ?? 0) * AppatsDetection.Extensions.Length,
                AppatsEnPlace = enPlace ?? _appats.Count,
                EvenementsRecus = _surveillance?.EvenementsRecus ?? 0,
                SignesRetenus = _surveillance?.SignesRetenus ?? 0,
                Debordements = _surveillance?.Debordements ?? 0,
                DerniereErreur = _derniereErreur,
            });
        }
        catch (Exception ex) { _derniereErreur = "etat.json : " + ex.Message; }
    }

    public void Dispose()
    {
        // Nothing to release if Demarrer never ran.
        if (_surveillance == null) return;
        // Detached first so no verdict reaches this service while the watcher shuts down.
        _surveillance.AttaqueDetectee -= SurAttaque;
        _surveillance.Dispose();
    }
}
