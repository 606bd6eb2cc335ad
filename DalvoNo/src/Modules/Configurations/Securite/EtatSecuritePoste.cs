using System;
using System.Collections.Generic;

namespace DalvoNo.Modules.Configurations.Securite;

/// <summary>
/// État de la sécurité Windows du poste, collecté par la « Sécurité logicielle IA » (2.f/3).
/// </summary>
public sealed class EtatSecuritePoste
{
    /// <summary>
    /// True when this machine is a client workstation rather than the one holding the database; the
    /// backup fields below only make sense for the latter.
    /// </summary>
    public bool EstPosteClient { get; set; }

    public string? WindowsNom { get; set; }

    public int? WindowsBuild { get; set; }

    /// <summary>
    /// Null means the date could not be read, not that no update was ever installed.
    /// </summary>
    public DateTime? DerniereMiseAJour { get; set; }

    /// <summary>
    /// Nullable booleans across this class keep three states: true, false, and null for a check
    /// that could not be run.
    /// </summary>
    public bool? DefenderActif { get; set; }

    public bool? DefenderTempsReel { get; set; }

    public DateTime? DefenderSignatures { get; set; }

    /// <summary>Contrôle d’accès aux dossiers (ransomware) : 1 activé, 2 audit, nul/0 absent.</summary>
    public int? AccesControleDossiers { get; set; }

    /// <summary>
    /// No initialiser, unlike the lists around it, so this stays null until the collector assigns
    /// it; callers must handle null.
    /// </summary>
    public List<string> DossiersProteges { get; set; }

    public List<string> ApplicationsAutorisees { get; set; }

    public List<string> AntivirusTiers { get; set; } = new();

    public List<string> PareFeuTiers { get; set; } = new();

    /// <summary>
    /// Also left null by default; an empty list and null are different states here.
    /// </summary>
    public List<string> ProfilsPareFeuDesactives { get; set; }

    /// <summary>Outils et services à distance qui tournent : à autoriser ou à couper.</summary>
    public List<string> OutilsPriseEnMain { get; set; } = new();

    public bool? BureauADistanceActif { get; set; }

    public bool? BureauADistanceNla { get; set; }

    /// <summary>Assistance Windows ou ouverture externe du port 33899.</summary>
    public bool AssistanceSoldaVo { get; set; }

    public bool? UacActif { get; set; }

    public bool? UtilisateurAdministrateur { get; set; }

    public string? UtilisateurWindows { get; set; }

    public bool? Smb1Actif { get; set; }

    // Volet sauvegardes.
    public string? DossierBase { get; set; }

    /// <summary>Le mot de passe administrateur local accepte une connexion à distance sans saisie.</summary>
    public bool? BaseSansMotDePasseDistant { get; set; }

    /// <summary>
    /// Null when the database access settings could not be inspected.
    /// </summary>
    public bool? BaseOuverteATous { get; set; }

    public string? DossierSauvegarde { get; set; }

    /// <summary>
    /// Non-nullable, so an unreadable folder reads the same as a missing one.
    /// </summary>
    public bool DossierSauvegardeExiste { get; set; }

    public bool? TacheSauvegardeInstallee { get; set; }

    /// <summary>Les Utilisateurs peuvent écrire — elles effaceraient leurs propres copies.</summary>
    public bool? SauvegardesModifiablesParUtilisateur { get; set; }

    public DateTime? DerniereCopieHorsSite { get; set; }

    public string? CopieHorsSiteMessage { get; set; }

    public bool? WorkerSauvegardeProtege { get; set; }

    public string? WorkerSauvegardeConstat { get; set; }

    /// <summary>Réglages pas encore confirmés visuellement — un auto-test ne suffit pas.</summary>
    public bool? ReglagesSauvegardeEnAttente { get; set; }

    /// <summary>Mêmes dangers sur chaque base squattée par le réseau (URS, PharmaML…), pas seulement la locale.</summary>
    public List<DerniereSauvegarde> Sauvegardes { get; set; } = new();

    /// <summary>Les services système dont le contrôle d'accès n'est pas protégé.</summary>
    public List<string> ServicesSystemeModifiables { get; set; }

    // Volet detection (2.g).

    /// <summary>La tâche planifiée de la sentinelle est installée.</summary>
    public bool? DetectionActive { get; set; }

    /// <summary>Dernière exécution enregistrée de la tâche planifiée.</summary>
    public DateTime? DetectionDerniereVieLe { get; set; }

    /// <summary>
    /// Count of folders the detection watches; null when the task state is unknown.
    /// </summary>
    public int? DetectionDossiersSurveilles { get; set; }

    /// <summary>Appâts posés sur nos propres dossiers : ce qu'il faut.</summary>
    public int? DetectionAppatsAttendus { get; set; }

    /// <summary>Appâts effectivement présents ; moins que l'attendu = alarme faussée des deux côtés.</summary>
    public int? DetectionAppatsEnPlace { get; set; }

    public DateTime? DetectionIncidentOuvertLe { get; set; }

    public string? DetectionIncidentResume { get; set; }

    public List<string> ServicesSystemeProteges { get; set; }

    /// <summary>
    /// Stamped with local time when the object is built, so it marks creation, not the end of
    /// collection.
    /// </summary>
    public DateTime CollecteLe { get; set; } = DateTime.Now;
}

/// <summary>L’état d'une sauvegarde rangée hors du serveur — pour chaque base, pas seulement la locale.</summary>
public sealed class DerniereSauvegarde
{
    public string? Base { get; set; }

    public string? Libelle { get; set; }

    /// <summary>
    /// Null when no off-site copy of this database was found.
    /// </summary>
    public DateTime? DerniereLe { get; set; }
}
