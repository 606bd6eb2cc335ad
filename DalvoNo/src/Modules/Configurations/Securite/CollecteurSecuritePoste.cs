using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using DalvoNo.Infrastructure.Database;
using DalvoNo.Infrastructure.Database.HorsSite;
using DalvoNo.Infrastructure.Detection;
using DalvoNo.Infrastructure.Protection;
using DalvoNo.Models;
using DalvoNo.Setup;

namespace DalvoNo.Modules.Configurations.Securite;

public static class CollecteurSecuritePoste
{
    /// <summary>
    /// Classe d'information TokenElevationType de GetTokenInformation.
    /// </summary>
    private const int TokenElevationType = 18;
    private const int TokenElevationTypeFull = 2; // jeton élevé
    private const int TokenElevationTypeLimited = 3; // administrateur filtré par l'UAC

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        nint token, int infoClass, out int info, int length, out int returned);

    public static Task<EtatSecuritePoste> CollecterAsync(CancellationToken ct = default)
    {
        return Task.Run(async () =>
        {
            var e = new EtatSecuritePoste { CollecteLe = DateTime.Now };

            // Les lectures étant indépendantes, une panne isolée ne doit pas
            // masquer le reste : on collecte donc composant par composant.
            Essayer(() =>
            {
                // If the configuration cannot be read, EstPosteClient keeps its default value, and
                // that value decides whether the server checks below run.
                e.EstPosteClient = new SetupManager().LoadConfig().Mode == InstallationMode.Client;
            });
            Essayer(() => LireWindows(e));
            Essayer(() => e.DerniereMiseAJour = LireDernierCorrectif());
            Essayer(() => LireCentreSecurite(e));
            Essayer(() => LireDefender(e));
            Essayer(() => LirePreferencesDefender(e));
            Essayer(() => e.ProfilsPareFeuDesactives = LireProfilsPareFeuDesactives());
            Essayer(() => LireBureauADistance(e));
            Essayer(() => e.OutilsPriseEnMain = LireOutilsPriseEnMain());
            Essayer(() => e.AssistanceSoldaVo = DalvoNo.Infrastructure.Assistance.AssistanceDistance.EstInstallationApprouvee());
            // A missing or non-DWORD EnableLUA value leaves UacActif null (unknown). It does not
            // count as off.
            Essayer(() => e.UacActif = LireDword(Hklm,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA") is { } uac ? uac != 0 : null);
            Essayer(() => LireCompte(e));
            Essayer(() => e.Smb1Actif = LireSmb1());

            if (!e.EstPosteClient)
            {
                Essayer(() => LireBase(e));
                // LireSauvegardesAsync is awaited without the per-check guard. An exception there,
                // or a cancellation, ends the whole collection, and the later server checks do not
                // run.
                await LireSauvegardesAsync(e, ct).ConfigureAwait(false);
                Essayer(() => LireServicesSysteme(e));
                Essayer(() => LireDetection(e));
            }

            return e;
        }, ct);
    }

    /// <summary>
    /// État de la détection d'intrusion et incident en attente, sur le poste
    /// serveur qui les produit. Seul un incident encore ouvert est signalé.
    /// </summary>
    private static void LireDetection(EtatSecuritePoste e)
    {
        var etat = DossierDetection.LireEtat();
        if (etat != null)
        {
            // Liveness is judged against the local clock at the time of reading.
            e.DetectionActive = etat.EstVivante(DateTime.Now);
            e.DetectionDerniereVieLe = etat.DerniereVieLe;
            e.DetectionDossiersSurveilles = etat.DossiersSurveilles?.Count;
            e.DetectionAppatsAttendus = etat.AppatsAttendus;
            e.DetectionAppatsEnPlace = etat.AppatsEnPlace;
        }

        var incident = DossierDetection.LireIncident();
        // A closed incident is not reported, even a recent one.
        if (incident != null && incident.EstOuvert)
        {
            e.DetectionIncidentOuvertLe = incident.OuvertLe;
            e.DetectionIncidentResume = MessageAlerteChiffrement.Resume(incident);
        }
    }

    /// <summary>
    /// Les exécutables des services DalvoNo installés sur le poste.
    /// Un utilisateur qui peut remplacer l'un de ces fichiers obtient les
    /// droits du service à son prochain démarrage. On lit le chemin
    /// enregistré, on le résout (les variables d'environnement comme
    /// %ProgramFiles% y figurent parfois), puis on demande à la DACL si
    /// l'utilisateur courant a le droit d'écrire dans le dossier.
    /// </summary>
    private static void LireServicesSysteme(EtatSecuritePoste e)
    {
        var modifiables = new List<string>();
        var proteges = new List<string>();

        string[] attendus = { "BrinoVangent", "BrinoVannalytics", "DalvoNoPG" };

        foreach (var nom in attendus)
        {
            // The loop has no guard of its own, so an exception for one service stops the rest,
            // and neither list gets assigned.
            using var cle = Hklm().OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{nom}");
            var exe = ExeDeLaLigne(cle?.GetValue("ImagePath") as string);
            var dossier = string.IsNullOrWhiteSpace(exe)
                ? null : Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(exe));
            // A service that is not installed, has no ImagePath, or whose folder does not exist is
            // skipped silently.
            if (dossier is null || !Directory.Exists(dossier))
            {
                continue;
            }

            var possible = ModifiableParUtilisateurCourant(dossier);
            // Only a definite true is listed as modifiable. A folder is listed as protected only
            // when it is definitely not writable and lies under the installation tree. Anything
            // else appears in neither list.
            if (possible == true)
            {
                modifiables.Add($"{nom} ({dossier})");
            }
            else if (possible == false && InstallationProtegee.EstSousSoldavo(dossier))
            {
                proteges.Add(nom);
            }
        }

        e.ServicesSystemeModifiables = modifiables;
        e.ServicesSystemeProteges = proteges;
    }

    /// <summary>
    /// L'exécutable d'une ligne de commande de service : les chemins d'accès
    /// contiennent en général des espaces, ce qui exclut un découpage sur
    /// l'espace.
    /// </summary>
    internal static string? ExeDeLaLigne(string? ligne)
    {
        if (string.IsNullOrWhiteSpace(ligne))
        {
            return null;
        }

        ligne = ligne.Trim();
        if (ligne.StartsWith('"'))
        {
            var fin = ligne.IndexOf('"', 1);
            // An opening quote with no closing quote, or an empty pair of quotes, gives null.
            return fin > 1 ? ligne.Substring(1, fin - 1) : null;
        }

        // Sans guillemet, le chemin peut contenir des espaces :
        // « C:\Program Files\DalvoNo\agent.exe -run ». Découper sur
        // l'espace renverrait « C:\Program » ; on coupe donc après « .exe ».
        var fin_exe = ligne.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // Example: "C:\Program Files\DalvoNo\agent.exe -run" is cut at ".exe" and gives
        // "C:\Program Files\DalvoNo\agent.exe". With no ".exe", the text up to the first space
        // is kept.
        return fin_exe > 0 ? ligne[..(fin_exe + 4)] : ligne.Split(' ')[0];
    }

    private static void Essayer(Action lecture)
    {
        // Every exception is swallowed, so a field whose reading fails keeps its default value.
        try { lecture(); } catch { /* composant illisible : on passe */ }
    }

    // ── Windows ─────────────────────────────────────────────────────────────

    private static void LireWindows(EtatSecuritePoste e)
    {
        using var hklm = Hklm();
        using var version = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

        // CurrentBuildNumber peut manquer : Environment.OSVersion sert alors
        // de repli.
        if (int.TryParse(version?.GetValue("CurrentBuildNumber") as string, out var build))
        {
            e.WindowsBuild = build;
        }
        else
        {
            e.WindowsBuild = Environment.OSVersion.Version.Build;
        }

        // Windows 11 conserve « Windows 10 » dans ProductName : c'est le
        // numéro de build qui départage les deux versions.
        var produit = version?.GetValue("ProductName") as string ?? "Windows";
        // Build 22000 and above is Windows 11. Example: ProductName "Windows 10 Pro" with build
        // 22631 becomes "Windows 11 Pro".
        if (e.WindowsBuild >= 22000)
        {
            produit = produit.Replace("Windows 10", "Windows 11");
        }

        var millesime = version?.GetValue("DisplayVersion") as string;
        e.WindowsNom = string.IsNullOrWhiteSpace(millesime) ? produit : $"{produit} {millesime}";
    }

    /// <summary>
    /// Date du correctif le plus récent posé sur ce Windows.
    /// Windows Update ne pose pas que des correctifs de sécurité : un pilote
    /// ou un cumulatif y passe aussi. La mesure retient donc toutes les mises à
    /// jour — ce qui reste le bon indicateur : une machine qui se met à jour y
    /// apparaît, une machine abandonnée y stagne.
    /// </summary>
    private static DateTime? LireDernierCorrectif()
    {
        DateTime? recent = null;
        using (var requete = new ManagementObjectSearcher(
            "SELECT InstalledOn FROM Win32_QuickFixEngineering"))
        {
            foreach (ManagementBaseObject o in requete.Get())
            {
                using (o)
                {
                    var d = LireDateCorrectif(o["InstalledOn"] as string);
                    // Entries with an unreadable date are skipped. The result is null if no entry
                    // can be dated.
                    if (d is not null && (recent is null || d.Value > recent))
                    {
                        recent = d.Value;
                    }
                }
            }
        }
        return recent;
    }

    /// <summary>
    /// InstalledOn ne suit pas un format unique.
    /// </summary>
    internal static DateTime? LireDateCorrectif(string? brut)
    {
        if (string.IsNullOrWhiteSpace(brut))
        {
            return null;
        }

        brut = brut.Trim();

        // 16 chiffres hexadécimaux exactement : c'est un FILETIME.
        if (brut.Length == 16
            && long.TryParse(brut, System.Globalization.NumberStyles.HexNumber,
                             System.Globalization.CultureInfo.InvariantCulture, out var ft))
        {
            try
            {
                // FromFileTime throws for values out of range, so a malformed value gives null
                // instead of failing the whole reading.
                return DateTime.FromFileTime(ft).Date;
            }
            catch
            {
                return null;
            }
        }

        // Sinon une date lisible, dans l'un des formats connus, qui ne soit ni
        // antérieure à 2000 ni dans le futur.
        if (DateTime.TryParseExact(brut, FormatsCorrectif,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date)
            && date.Year >= 2000
            && date <= DateTime.Today.AddDays(1))
        {
            return date;
        }

        return null;
    }

    /// <summary>
    /// Formats are tried in order, so an ambiguous "03/04/2024" reads month first as March 4.
    /// </summary>
    private static readonly string[] FormatsCorrectif =
    {
        "M/d/yyyy",
        "MM/dd/yyyy",
        "yyyyMMdd",
        "d/M/yyyy",
        "yyyy-MM-dd",
    };

    // ── Centre de sécurité : les antivirus et pare-feu qui se déclarent ─────

    private static void LireCentreSecurite(EtatSecuritePoste e)
    {
        // Defender is reported by its own WMI reading. Any name containing "Defender" is removed
        // here so it is not counted again as a third-party antivirus.
        e.AntivirusTiers = ProduitsActifs("AntiVirusProduct")
            .Where(n => n.IndexOf("Defender", StringComparison.OrdinalIgnoreCase) < 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // The firewall list has its own guard, so a failing firewall query still keeps the
        // antivirus list already stored.
        Essayer(() =>
        {
            e.PareFeuTiers = ProduitsActifs("FirewallProduct")
                .Where(n => n.IndexOf("Windows", StringComparison.OrdinalIgnoreCase) < 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        });
    }

    private static List<string> ProduitsActifs(string classe)
    {
        var resultat = new List<string>();
        using var requete = new ManagementObjectSearcher(
            @"root\SecurityCenter2", $"SELECT displayName, productState FROM {classe}");

        foreach (ManagementBaseObject o in requete.Get())
        {
            using (o)
            {
                var nom = o["displayName"] as string;
                // A missing productState reads as 0, so the product is treated as inactive and
                // left out.
                var etat = Convert.ToInt64(o["productState"] ?? 0L);

                // Le deuxième octet du productState indique l'état du
                // produit ; le bit 0x10 signifie « en service ».
                var active = ((etat >> 8) & 0xFF & 0x10) != 0;
                if (!string.IsNullOrWhiteSpace(nom) && active)
                {
                    resultat.Add(nom.Trim());
                }
            }
        }

        return resultat;
    }

    // ── Microsoft Defender ──────────────────────────────────────────────────

    private static void LireDefender(EtatSecuritePoste e)
    {
        using var requete = new ManagementObjectSearcher(
            @"root\Microsoft\Windows\Defender",
            "SELECT AntivirusEnabled, RealTimeProtectionEnabled, AntivirusSignatureLastUpdated, AMRunningMode FROM MSFT_MpComputerStatus");

        foreach (ManagementBaseObject o in requete.Get())
        {
            using (o)
            {
                var actif = o["AntivirusEnabled"] as bool?;

                // En mode passif (un autre antivirus pris en charge), Defender
                // signale AntivirusEnabled à true sans protéger activement.
                var mode = o["AMRunningMode"] as string;
                // A passive Defender reports AntivirusEnabled as true while another antivirus does
                // the protecting. It is reported as inactive.
                if (actif == true && mode is not null && mode.IndexOf("Passive", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    actif = false;
                }

                e.DefenderActif = actif;
                e.DefenderTempsReel = o["RealTimeProtectionEnabled"] as bool?;

                if (o["AntivirusSignatureLastUpdated"] is string date && date.Length > 0)
                {
                    // The signature date is a WMI DMTF string and is converted with the WMI date
                    // converter, not by DateTime parsing.
                    e.DefenderSignatures = ManagementDateTimeConverter.ToDateTime(date);
                }
                // Only the first status instance is read.
                return;
            }
        }
    }

    /// <summary>
    /// Protection contre les ransomwares de Defender : l'accès contrôlé aux
    /// dossiers, les dossiers qu'il protège et les applications autorisées.
    /// Une liste illisible (« N/A ») n'est pas une liste vide.
    /// </summary>
    private static void LirePreferencesDefender(EtatSecuritePoste e)
    {
        using var requete = new ManagementObjectSearcher(
            @"root\Microsoft\Windows\Defender",
            "SELECT EnableControlledFolderAccess, ControlledFolderAccessProtectedFolders, ControlledFolderAccessAllowedApplications FROM MSFT_MpPreference");

        foreach (ManagementBaseObject o in requete.Get())
        {
            using (o)
            {
                if (o["EnableControlledFolderAccess"] is { } valeur)
                {
                    e.AccesControleDossiers = Convert.ToInt32(valeur, System.Globalization.CultureInfo.InvariantCulture);
                }

                // Liste illisible : si l'accès contrôlé est actif, l'état des
                // dossiers protégés reste inconnu ; sinon aucun n'est protégé.
                e.DossiersProteges = Liste(o["ControlledFolderAccessProtectedFolders"]) ??
                    (e.AccesControleDossiers == 1 ? null : new List<string>());
                e.ApplicationsAutorisees = Liste(o["ControlledFolderAccessAllowedApplications"]);
                return;
            }
        }
    }

    private static List<string>? Liste(object? valeur)
    {
        // A value that is missing or is not a string array gives null, meaning unknown rather than
        // empty.
        if (valeur is not string[] lignes)
        {
            return null;
        }

        var utiles = lignes.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        // A single "N/A" entry makes the whole list unknown, even if real paths are also present.
        return utiles.Any(x => x.StartsWith("N/A", StringComparison.OrdinalIgnoreCase)) ? null : utiles;
    }

    // ── Pare-feu Windows ────────────────────────────────────────────────────

    /// <summary>
    /// Sur un réseau de domaine, la stratégie de groupe remplace les réglages
    /// locaux : EnableFirewall est alors dans SOFTWARE\Policies et
    /// l'administrateur local ne peut pas le changer. On lit donc d'abord la
    /// stratégie, puis SYSTEM\CurrentControlSet.
    /// </summary>
    private static List<string>? LireProfilsPareFeuDesactives()
    {
        // Le nom affiché pour chaque profil de pare-feu Windows.
        var profils = new (string cle, string nom)[]
        {
            ("DomainProfile", "Domaine"),
            ("StandardProfile", "Privé"),
            ("PublicProfile", "Public"),
        };

        var desactives = new List<string>();
        var lu = false;
        foreach (var (cle, nom) in profils)
        {
            // The policy value takes priority over the local value. Only a DWORD value of 0 marks
            // the profile as disabled.
            var valeur = LireDword(Hklm, $@"SOFTWARE\Policies\Microsoft\WindowsFirewall\{cle}", "EnableFirewall")
                      ?? LireDword(Hklm, $@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\{cle}", "EnableFirewall");
            if (valeur is null)
            {
                continue;
            }

            lu = true;
            if (valeur == 0)
            {
                desactives.Add(nom);
            }
        }

        // Aucun profil renseigné : l'état est inconnu, pas bon.
        return lu ? desactives : null;
    }

    // ── Bureau à distance ───────────────────────────────────────────────────

    private static void LireBureauADistance(EtatSecuritePoste e)
    {
        // Activé par la stratégie (ordinateur) ou par le curseur local.
        var fDeny = LireDword(Hklm, @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services", "fDenyTSConnections")
                 ?? LireDword(Hklm, @"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections");
        // If neither key exists, BureauADistanceActif keeps its default value.
        if (fDeny is not null)
        {
            e.BureauADistanceActif = fDeny == 0;
        }

        // UserAuthentication = 1 impose l'authentification au niveau du
        // réseau ; 0 laisse se connecter une session non authentifiée, qui
        // commence par l'écran d'accueil.
        var nla = LireDword(Hklm, @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services", "UserAuthentication")
               ?? LireDword(Hklm, @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp", "UserAuthentication");
        if (nla is not null)
        {
            // Any non-zero value counts as NLA required.
            e.BureauADistanceNla = nla != 0;
        }
    }

    // ── Outils de prise en main ─────────────────────────────────────────────

    private static readonly (string fragment, string nom)[] OutilsConnus =
    {
        ("anydesk", "AnyDesk"),
        ("teamviewer", "TeamViewer"),
        ("rustdesk", "RustDesk"),
        ("ultraviewer", "UltraViewer"),
        ("ultraview", "UltraViewer"),   // UltraViewrv.exe
        ("ammyy", "Ammyy Admin"),
        ("supremo", "Supremo"),
        ("aeroadmin", "AeroAdmin"),
        ("splashtop", "Splashtop"),
        ("dwagent", "DWService"),
        ("tightvnc", "TightVNC"),
        ("uvnc_service", "UltraVNC"),
        ("vncserver", "VNC"),
        ("chromoting", "Bureau à distance Chrome"),
    };

    /// <summary>
    /// Attention : « présent » ne veut pas dire « en cours d'exécution ».
    /// Un outil installé mais au repos laisse la machine exploitable.
    /// </summary>
    private static List<string> LireOutilsPriseEnMain()
    {
        var trouves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        Essayer(() =>
        {
            foreach (var s in ServiceController.GetServices())
            {
                using (s)
                {
                    // Disabled services are ignored. Stopped services set to start manually or
                    // automatically still count as present.
                    if (s.StartType == ServiceStartMode.Disabled)
                    {
                        continue;
                    }

                    var cible = $"{s.ServiceName} {s.DisplayName}".ToLowerInvariant();
                    foreach (var (fragment, nom) in OutilsConnus)
                    {
                        // Matching uses substrings of lowercase text, and duplicates fold into one
                        // name through the case-insensitive set. This is why "ultraviewer" and
                        // "ultraview" both map to UltraViewer.
                        if (cible.Contains(fragment)) trouves.Add(nom);
                    }
                }
            }
        });

        Essayer(() =>
        {
            // The service scan and the process scan have separate guards, so a failure in one
            // still keeps the results of the other.
            foreach (var p in Process.GetProcesses())
            {
                using (p)
                {
                    var nom = p.ProcessName.ToLowerInvariant();
                    foreach (var (fragment, libelle) in OutilsConnus)
                    {
                        if (nom.Contains(fragment)) trouves.Add(libelle);
                    }
                }
            }
        });

        return trouves.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // ── Compte ──────────────────────────────────────────────────────────────

    private static void LireCompte(EtatSecuritePoste e)
    {
        using var identite = WindowsIdentity.GetCurrent();
        e.UtilisateurWindows = identite.Name?.Split('\\').LastOrDefault();

        // Le jeton d'un administrateur filtré par l'UAC fait répondre faux à
        // WindowsPrincipal.IsInRole : on lit donc d'abord le type d'élévation.
        var niveau = TypeElevation(identite.Token);
        // A limited (filtered) token returns false from IsInRole even for an administrator, so
        // types 2 and 3 are taken as admin first. Type 1 or a failed call falls back to the role
        // check.
        e.UtilisateurAdministrateur = niveau == TokenElevationTypeFull ||
            niveau == TokenElevationTypeLimited
            ? true
            : new WindowsPrincipal(identite).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static int? TypeElevation(nint token)
    {
        // When the call fails, the result is null rather than a default value, so the role check
        // decides.
        return GetTokenInformation(token, TokenElevationType, out var type, sizeof(int), out _)
            ? type : null;
    }

    // ── Partage de fichiers ─────────────────────────────────────────────────

    /// <summary>
    /// SMB1 est actif si le serveur l'accepte (paramètre SMB1 du service
    /// LanmanServer, quand le pilote srv peut se charger) ou si le pilote
    /// mrxsmb10 peut se charger.
    /// </summary>
    private static bool? LireSmb1()
    {
        bool parametre;
        if (PiloteActif("srv"))
        {
            var valeur = LireDword(Hklm,
                @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "SMB1");
            // If srv can load but the SMB1 value is missing, null != 0 is true, so the server
            // counts as accepting SMB1.
            parametre = valeur != 0;
        }
        else
        {
            parametre = false;
        }

        var pilote = PiloteActif("mrxsmb10");

        // Either side alone makes SMB1 count as active. The method returns null only when the
        // guard in CollecterAsync catches an exception.
        return parametre || pilote;
    }

    /// <summary>
    /// Pilote ou service installé et non désactivé.
    /// </summary>
    private static bool PiloteActif(string nom)
    {
        using var racine = Hklm();
        using var cle = racine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{nom}");
        // A Start value of 4 means disabled. A missing key, or a Start value that is not a DWORD,
        // counts as not active.
        return cle?.GetValue("Start") is int valeur && valeur != 4;
    }

    // ── Base de données ─────────────────────────────────────────────────────

    private static void LireBase(EtatSecuritePoste e)
    {
        var service = new EmbeddedPostgresService();
        e.DossierBase = service.DataDir;

        // If DataDir is null, the path becomes just "pg_hba.conf", resolved against the current
        // directory.
        var pgHba = Path.Combine(service.DataDir ?? "", "pg_hba.conf");
        if (!File.Exists(pgHba))
        {
            return;
        }

        var (trustDistant, ouvertATous) = AnalyserPgHba(File.ReadAllLines(pgHba));
        e.BaseSansMotDePasseDistant = trustDistant;
        e.BaseOuverteATous = ouvertATous;
    }

    /// <summary>
    /// Une règle s'applique à celui qui se connecte, pas à celui qui écoute :
    /// « host all all 192.168.1.0/24 trust » autorise le réseau local entier,
    /// « md5 » ou « scram » exige un mot de passe.
    ///
    /// Le premier booléen signale l'entrée sans mot de passe (« trust ») pour
    /// une origine autre que la boucle locale. Le second signale une règle,
    /// autre que « reject », qui accepte n'importe quelle adresse.
    /// </summary>
    internal static (bool TrustDistant, bool OuvertATous) AnalyserPgHba(IEnumerable<string> lignes)
    {
        var trustDistant = false;
        var ouverte = false;

        // A null sequence is treated as empty, and the result is then (false, false).
        foreach (var brut in lignes ?? [])
        {
            var ligne = brut;
            var hash = ligne.IndexOf('#');
            // Everything after '#' is a comment, so a rule commented out on its own line yields no
            // fields.
            if (hash >= 0) ligne = ligne[..hash];

            var champs = ligne.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Lines with fewer than five fields, and "local" lines (socket connections), are
            // skipped. Lines starting with "host", "hostssl" or "hostnossl" are all kept.
            if (champs.Length < 5 || !champs[0].StartsWith("host", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // « host », « hostssl », « hostnossl »… commencent tous par
            // « host ». Une adresse suivie d'un masque décale la méthode.
            var origine = champs[3];
            var methode = champs.Length >= 6 && LooksLikeMask(champs[4]) ? champs[5] : champs[4];

            var boucle = origine is "127.0.0.1/32" or "::1/128" or "localhost" or "samehost"
                      || (origine == "127.0.0.1" && champs.Length >= 6 && champs[4] == "255.255.255.255");
            var quiconque = origine is "all" or "0.0.0.0/0" or "::/0"
                         || (origine == "0.0.0.0" && champs.Length >= 6 && champs[4] == "0.0.0.0");

            if (quiconque && !string.Equals(methode, "reject", StringComparison.OrdinalIgnoreCase))
            {
                ouverte = true;
            }

            if (!boucle && string.Equals(methode, "trust", StringComparison.OrdinalIgnoreCase))
            {
                trustDistant = true;
            }
        }

        return (trustDistant, ouverte);
    }

    private static bool LooksLikeMask(string s)
        => s.Count(ch => ch == '.') == 3 && !s.Contains('/');

    // ── Sauvegardes ─────────────────────────────────────────────────────────

    /// <summary>
    /// État des sauvegardes du poste serveur : dossier, tâche planifiée,
    /// dernière archive de chaque base, copie hors site et protection des
    /// réglages.
    /// </summary>
    private static async Task LireSauvegardesAsync(EtatSecuritePoste e, CancellationToken ct)
    {
        // Si le fichier de configuration est illisible, la collecte des
        // sauvegardes s'arrête ; si la tâche est illisible (accès refusé à
        // schtasks), son état reste inconnu.
        BackupSettings? reglages = null;
        Essayer(() => reglages = BackupSettingsService.Load());

        // Without settings, nothing about backups is stored, not even the folder or the task.
        if (reglages is null)
        {
            return;
        }

        e.DossierSauvegarde = reglages.BackupFolderPath;
        e.DossierSauvegardeExiste = !string.IsNullOrWhiteSpace(reglages.BackupFolderPath)
                                    && Directory.Exists(reglages.BackupFolderPath);

        try
        {
            e.TacheSauvegardeInstallee = await BackupTaskScheduler.IsInstalledAsync(ct).ConfigureAwait(false);
        }
        catch { /* schtasks indisponible : l'état reste inconnu */ }

        // The task state is read before this exit, so it is reported even when the folder is
        // missing.
        if (!e.DossierSauvegardeExiste)
        {
            return;
        }

        var bases = new List<(string Nom, string Libelle)>();
        var service = new EmbeddedPostgresService();
        if (reglages.BackupDalvoNoDb) bases.Add((service.Database, "DalvoNo"));
        if (reglages.BackupMediaDb) bases.Add(("DalvoNoMediaDB", "médias (photos, notes vocales)"));
        if (reglages.BackupChifaDb) bases.Add((NomBaseChifa(reglages.ChifaConnectionSnapshot), "CHIFA_OFFICINE"));

        Essayer(() =>
        {
            var fichiers = DatabaseBackupService.ListBackups(reglages.BackupFolderPath);
            foreach (var (nom, libelle) in bases)
            {
                // The first file matching the database name is taken as the latest. The result is
                // null when that database has no archive.
                var dernier = fichiers.FirstOrDefault(f => string.Equals(f.Database, nom, StringComparison.OrdinalIgnoreCase));
                e.Sauvegardes.Add(new DerniereSauvegarde
                {
                    Base = nom,
                    Libelle = libelle,
                    DerniereLe = dernier?.CreatedUtc.ToLocalTime(),
                });
            }
        });

        Essayer(() =>
            e.SauvegardesModifiablesParUtilisateur = ModifiableParUtilisateurCourant(reglages.BackupFolderPath));

        Essayer(() =>
        {
            var hh = EtatHorsSite.Lire(reglages.BackupFolderPath);
            e.DerniereCopieHorsSite = hh?.DerniereCopieLe;
            e.CopieHorsSiteMessage = hh?.DernierMessage;
        });

        Essayer(() =>
        {
            var protection = ReglagesProteges.LireEtat();
            e.WorkerSauvegardeProtege = protection?.Protege;
            e.WorkerSauvegardeConstat = protection?.Message;
            e.ReglagesSauvegardeEnAttente = ReglagesProteges.EnAttente(reglages);
        });
    }

    /// <summary>
    /// La base CHIFA est un objet technique rangé hors DalvoNo. Son nom
    /// réel vient de la chaîne de connexion conservée dans les réglages.
    /// </summary>
    private static string NomBaseChifa(string? snapshot)
    {
        try
        {
            // An empty snapshot yields no name, and a malformed one throws. Both fall back to
            // "CHIFA_OFFICINE".
            var nom = new Npgsql.NpgsqlConnectionStringBuilder(snapshot ?? "").Database;
            if (!string.IsNullOrWhiteSpace(nom))
            {
                return nom;
            }
        }
        catch { /* instantané vide ou malformé : on prend la valeur attendue */ }

        return "CHIFA_OFFICINE";
    }

    /// <summary>
    /// Vrai si le compte qui lance l'application peut écrire dans le dossier,
    /// directement, par l'un de ses groupes ou comme propriétaire.
    /// </summary>
    private static bool? ModifiableParUtilisateurCourant(string dossier)
    {
        using var identite = WindowsIdentity.GetCurrent();
        var sids = new HashSet<SecurityIdentifier>();
        if (identite.User is not null)
        {
            sids.Add(identite.User);
        }

        foreach (IdentityReference gr in identite.Groups ?? new IdentityReferenceCollection())
        {
            if (gr is SecurityIdentifier sid)
            {
                sids.Add(sid);
            }
        }

        var da = new DirectoryInfo(dossier).GetAccessControl();
        var proprietaire = da.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        var createurProprietaire = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null);

        // Inherited entries are included (second argument), because rights on a service folder
        // usually come from its parent.
        foreach (FileSystemAccessRule regle in da.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Deny entries are skipped, not subtracted. A write right is therefore reported even
            // when a deny rule would block it.
            if (regle.AccessControlType != AccessControlType.Allow)
            {
                continue;
            }

            const FileSystemRights EcritureOuModification =
                FileSystemRights.WriteData | FileSystemRights.CreateFiles |
                FileSystemRights.CreateDirectories | FileSystemRights.Delete |
                FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
            // Read-only entries are ignored. Any one of the listed bits, including Delete or
            // TakeOwnership, is enough to replace a file.
            if ((regle.FileSystemRights & EcritureOuModification) == 0)
            {
                continue;
            }

            if (regle.IdentityReference is not SecurityIdentifier sid)
            {
                continue;
            }

            if (sids.Contains(sid))
            {
                return true;
            }

            // A CREATOR OWNER entry grants its rights to the owner. It counts only if the folder's
            // owner is the current user or one of that user's groups.
            if (sid == createurProprietaire && proprietaire is not null && sids.Contains(proprietaire))
            {
                return true;
            }
        }

        return false;
    }

    // ── Registre ────────────────────────────────────────────────────────────

    private static RegistryKey Hklm()
        => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
            Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);

    private static int? LireDword(Func<RegistryKey> racine, string chemin, string valeur)
    {
        try
        {
            using var hklm = racine();
            using var cle = hklm.OpenSubKey(chemin);
            // Only DWORD values (int) are returned. A missing key, another value type, or any
            // exception gives null.
            return cle?.GetValue(valeur) is int n ? n : null;
        }
        catch
        {
            return null;
        }
    }
}
