/*
 * Turns a snapshot of workstation security state into a sorted list of graded checks, without
 * reading the system itself. Evaluer calls one private rule per topic, and each rule returns a
 * finished check through the four level helpers at the end of the class. A rule may return null
 * when it does not apply; those nulls are dropped before sorting. Whether the machine is a client
 * or the server decides whether the database and backup rules run or a single informational row
 * stands in for them. NiveauGlobal then reduces the list to its highest level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalvoNo.Modules.Configurations.Securite
{
    /// <summary>
    /// Règles du bilan : transforment un état collecté (<see cref="EtatSecuritePoste"/>) en une liste
    /// de contrôles notés Okay / Warn / Critical. Aucune dépendance à WMI ni au système : fonction
    /// pure, testable.
    ///
    /// Chaque constat dit QUOI faire, pas seulement ce qui manque.
    /// </summary>
    public static class BilanSecurite
    {
        // ── Familles (titres de section de la fenêtre) ──────────────────────────────────────────
        public const string FamilleAntivirus = "Antivirus";
        /// <summary>
        /// Within one level, Evaluer breaks ties with an ordinal comparison of these strings.
        /// Sections therefore come out as access, antivirus, database, backups, then system,
        /// because 'c' sorts before 'n' and 'a' sorts before 'y'.
        /// </summary>
        public const string FamilleSysteme = "Système";
        public const string FamilleAcces = "Accès au poste";
        public const string FamilleSauvegarde = "Sauvegardes";
        public const string FamilleBase = "Base de données";

        // ── Seuils ──────────────────────────────────────────────────────────────────────────────
        /// <summary>Âge des signatures antivirus au-delà duquel on signale (Defender en a au moins une par jour).</summary>
        public const int SignaturesAttentionJours = 7;
        /// <summary>Au-delà, le poste ne se défend plus : les signatures actuelles ne voient pas les souches du mois.</summary>
        public const int SignaturesCritiqueJours = 30;
        /// <summary>Dernier correctif installé jugé récent (les correctifs mensuels tombent le 2e mardi).</summary>
        public const int MisesAJourAttentionJours = 60;
        /// <summary>Au-delà, le poste n'a plus reçu de correctif depuis plusieurs cycles.</summary>
        public const int MisesAJourCritiqueJours = 120;
        /// <summary>Au-delà sans sauvegarde, signalé.</summary>
        public const int SauvegardeAttentionJours = 2;
        /// <summary>Au-delà, les données au comptoir ne sont plus protégées.</summary>
        public const int SauvegardeCritiqueJours = 7;

        /// <summary>Au-delà sans copie déposée hors du poste, signalé : le déport hors site est nocturne.</summary>
        public const int SauvegardeHorsSiteCritiqueJours = 7;

        /// <summary>Premier build de Windows 11 (22000.x).</summary>
        public const int BuildWindows11 = 22000;
        /// <summary>Premier build de Windows 10 (1.0 = 10240).</summary>
        public const int BuildWindows10 = 10240;

        // ── Évaluation ──────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Évalue l'état du poste. <paramref name="maintenant"/> est injectable pour les tests ;
        /// en production c'est <c>DateTime.Now</c>.
        /// </summary>
        public static List<ControleSecurite> Evaluer(EtatSecuritePoste e, DateTime maintenant)
        {
            // A null snapshot yields an empty list, which NiveauGlobal reports as Ok. Null entries
            // are removed before the final sort; they come from Signatures, from AccesControle,
            // and from ServicesSysteme inside Sauvegardes. LINQ ordering is stable, so checks with
            // the same level and family keep the order in which they are added below.
            var controles = new List<ControleSecurite>();
            if (e == null)
                return controles;

            // Any entry in the third-party antivirus list counts, whatever it contains; the check
            // only looks at the count.
            var antivirusTiercePresent = e.AntivirusTiers.Count > 0;

            // The antivirus row is always present. It reports either the third-party products or
            // the Defender state, so the Defender-only rows below never need to repeat that state.
            controles.Add(Antivirus(e));
            if (!antivirusTiercePresent)
            {
                // Ces contrôles décrivent Microsoft Defender : on ne les produit pas si un autre
                // antivirus protège le poste (lire leur WMI donnerait une valeur fausse).
                controles.Add(Signatures(e, maintenant));
                controles.Add(AccesControle(e));
            }

            controles.Add(PareFeu(e));
            controles.Add(VersionWindows(e));
            controles.Add(MisesAJour(e, maintenant));
            controles.Add(Uac(e));
            controles.Add(CompteAdministrateur(e));
            controles.Add(BureauADistance(e));
            controles.Add(PriseEnMain(e));
            controles.Add(Smb1(e));

            // The client branch adds exactly one Info row with a null remedy. This replaces every
            // backup, database-access and detection check, none of which run on a client.
            if (e.EstPosteClient)
            {
                // La base et ses sauvegardes sont sur le poste serveur : on le dit plutôt que de
                // conclure à tort que rien n'est configuré (ce serait faux et ça inquiéterait).
                controles.Add(new ControleSecurite
                {
                    Code = "sauvegarde",
                    Famille = FamilleSauvegarde,
                    Titre = FamilleSauvegarde,
                    Niveau = NiveauSecurite.Info,
                    Constat = "Poste client : la base et ses sauvegardes sont sur le poste serveur.",
                    Remede = "Ouvrir ce bilan sur le poste serveur pour contrôler les sauvegardes.",
                });
            }
            else
            {
                // Sauvegardes is a lazy iterator, and AddRange is what runs it. It can yield a
                // single row (missing folder) or many rows (one per backup entry plus the extra
                // checks).
                controles.AddRange(Sauvegardes(e, maintenant));
                controles.Add(AccesBase(e));
                // Detection is filed under the antivirus family, so it sorts with those rows, even
                // though it is only evaluated on the server.
                controles.Add(DetectionChiffrement(e, maintenant));
            }

            // Les problèmes d'abord, dans un ordre stable.
            return controles
                .Where(c => c != null)
                .OrderByDescending(c => c.Niveau)
                .ThenBy(c => c.Famille, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>Niveau le plus grave de la liste (ce qui colore l'en-tête).</summary>
        public static NiveauSecurite NiveauGlobal(IEnumerable<ControleSecurite> controles)
        {
            // Max picks the highest NiveauSecurite value, which is the same ordering the
            // descending sort in Evaluer uses, so the header colour matches the first row. A null
            // or empty list falls back to Ok through the ?? or through DefaultIfEmpty.
            return controles?.Select(c => c.Niveau).DefaultIfEmpty(NiveauSecurite.Ok).Max() ?? NiveauSecurite.Ok;
        }

        // ── Antivirus ───────────────────────────────────────────────────────────────────────────

        private static ControleSecurite Antivirus(EtatSecuritePoste e)
        {
            // Third-party products take precedence over any Defender reading. Their names are
            // joined with commas, for example two products give "A, B actif.".
            if (e.AntivirusTiers.Count > 0)
                return Ok("antivirus", FamilleAntivirus, FamilleAntivirus,
                    string.Join(", ", e.AntivirusTiers) + " actif.");

            // The nullable flags are three-state: null means not read (Inconnu), and false means
            // read and off. An explicit false on Defender wins over the real-time flag, which is
            // only tested once Defender is known to be on.
            if (e.DefenderActif == null)
                return Inconnu("antivirus", FamilleAntivirus, FamilleAntivirus,
                    "L'état de l'antivirus n'a pas pu être lu.",
                    "Vérifier dans « Sécurité Windows ▸ Protection contre les virus et menaces ».");

            if (e.DefenderActif == false)
                return Critique("antivirus", FamilleAntivirus, FamilleAntivirus,
                    "Aucun antivirus actif sur ce poste.",
                    "Activer Microsoft Defender (« Sécurité Windows ▸ Protection contre les virus et menaces ») ou installer un antivirus reconnu.");

            // Only an explicit false is Critique; a null real-time flag still falls through to the
            // Ok row.
            if (e.DefenderTempsReel == false)
                return Critique("antivirus", FamilleAntivirus, FamilleAntivirus,
                    "Microsoft Defender est installé mais la protection en temps réel est coupée.",
                    "Réactiver « Protection en temps réel » dans « Sécurité Windows ▸ Protection contre les virus et menaces ▸ Gérer les paramètres ».");

            return Ok("antivirus", FamilleAntivirus, FamilleAntivirus,
                "Microsoft Defender actif, protection en temps réel.");
        }

        /// <summary>
        /// Called only when no third-party antivirus is present. Ages are whole elapsed days, and
        /// the thresholds use a strict greater-than, so a threshold value itself still sits at the
        /// milder level.
        /// </summary>
        private static ControleSecurite Signatures(EtatSecuritePoste e, DateTime maintenant)
        {
            // Null or false has already been reported by Antivirus as Inconnu or Critique.
            // Returning null here avoids a duplicate row, and Evaluer filters it out.
            if (e.DefenderActif != true)
                return null;
            if (e.DefenderSignatures == null)
                return Inconnu("antivirus-signatures", FamilleAntivirus, "Base antivirale",
                    "La date de la base antivirale n'a pas pu être lue.", null);

            // Math.Floor truncates partial days: 7 days 23 hours gives 7, which is not above 7, so
            // Ok. 8 days gives Attention, 30 days is still Attention, and 31 days gives Critique.
            var jours = (int)Math.Floor((maintenant - e.DefenderSignatures.Value).TotalDays);
            var constat = $"Base antivirale du {e.DefenderSignatures.Value:dd/MM/yyyy} ({Jours(jours)}).";

            if (jours > SignaturesCritiqueJours)
                return Critique("antivirus-signatures", FamilleAntivirus, "Base antivirale", constat,
                    "Connecter le poste à Internet et lancer « Rechercher des mises à jour » dans « Sécurité Windows ▸ Protection contre les virus et menaces ».");
            if (jours > SignaturesAttentionJours)
                return Attention("antivirus-signatures", FamilleAntivirus, "Base antivirale", constat,
                    "Connecter le poste à Internet et lancer « Rechercher des mises à jour » dans « Sécurité Windows ▸ Protection contre les virus et menaces ».");
            return Ok("antivirus-signatures", FamilleAntivirus, "Base antivirale", constat);
        }

        /// <summary>
        /// Grades Windows controlled folder access. Known disabled or audit settings are warned
        /// first. An enabled setting must then cover the database and backup folders, and must list
        /// postgres.exe among the allowed applications.
        /// </summary>
        private static ControleSecurite AccesControle(EtatSecuritePoste e)
        {
            if (e.DefenderActif != true)
                return null;

            // A null setting gives Inconnu with a remedy. Any numeric value not listed in the
            // switch below falls through and is treated as enabled.
            if (e.AccesControleDossiers == null)
                return Inconnu("anti-rancongiciel", FamilleAntivirus, "Protection anti-rançongiciel",
                    "L'état de l'« Accès contrôlé aux dossiers » n'a pas pu être lu.",
                    "Vérifier dans « Sécurité Windows ▸ Protection contre les virus et menaces ▸ Gérer la protection contre les ransomware ».");

            // Values 0, 3 and 4 are all reported as disabled and value 2 as audit mode; each
            // returns Attention with the same remedy text.
            switch (e.AccesControleDossiers.Value)
            {
                case 0:
                case 3:
                case 4:
                    return Attention("anti-rancongiciel", FamilleAntivirus, "Protection anti-rançongiciel",
                        "L'« Accès contrôlé aux dossiers » de Windows est désactivé : rien n'empêche un programme inconnu de chiffrer la base.",
                        "Dans « Sécurité Windows ▸ Protection contre les virus et menaces ▸ Gérer la protection contre les ransomware », activer « Accès contrôlé aux dossiers », ajouter les dossiers de la base et des sauvegardes, puis AUTORISER postgres.exe, DalvoNo.exe et CHIFA_OFFICINE.exe — sans quoi la base ne pourrait plus écrire.");
                case 2:
                    // Le mode audit journalise mais ne bloque rien.
                    return Attention("anti-rancongiciel", FamilleAntivirus, "Protection anti-rançongiciel",
                        "L'« Accès contrôlé aux dossiers » est en mode audit : il journalise, il ne bloque rien.",
                        "Dans « Sécurité Windows ▸ Protection contre les virus et menaces ▸ Gérer la protection contre les ransomware », activer « Accès contrôlé aux dossiers », ajouter les dossiers de la base et des sauvegardes, puis AUTORISER postgres.exe, DalvoNo.exe et CHIFA_OFFICINE.exe — sans quoi la base ne pourrait plus écrire.");
            }

            // Activé. Reste à vérifier que la protection est LÀ où on la croit.
            var nonProteges = new List<string>();
            // Coverage is only checked on the server, and only when the protected-folder list was
            // read. The backup folder is checked only if it exists and is non-blank, and a blank
            // database folder is skipped.
            if (!e.EstPosteClient && e.DossiersProteges != null)
            {
                if (!string.IsNullOrWhiteSpace(e.DossierBase) && !EstCouvert(e.DossierBase, e.DossiersProteges))
                    nonProteges.Add("la base (" + e.DossierBase + ")");
                if (e.DossierSauvegardeExiste && !string.IsNullOrWhiteSpace(e.DossierSauvegarde)
                    && !EstCouvert(e.DossierSauvegarde, e.DossiersProteges))
                    nonProteges.Add("les sauvegardes (" + e.DossierSauvegarde + ")");
            }

            // Uncovered items are joined with " ni ", so a message can name both folders at once,
            // for example "ne protège pas la base (…) ni les sauvegardes (…)".
            if (nonProteges.Count > 0)
                return Attention("anti-rancongiciel", FamilleAntivirus, "Protection anti-rançongiciel",
                    "Activé, mais ne protège pas " + string.Join(" ni ", nonProteges) + ".",
                    "Ajouter ces dossiers dans « Dossiers protégés », et autoriser postgres.exe et DalvoNo.exe dans « Autoriser une application ».");

            // Base protégée : postgres.exe doit être autorisé, sans quoi la base ne pourrait plus
            // ÉCRIRE dans un dossier verrouillé. On ne vérifie que sur le poste serveur, où
            // postgres.exe et le dossier de la base existent.
            if (!e.EstPosteClient && e.DossiersProteges != null && e.ApplicationsAutorisees != null
                && !string.IsNullOrWhiteSpace(e.DossierBase) && EstCouvert(e.DossierBase, e.DossiersProteges))
            {
                // Only the file name of each allowed entry is compared, case-insensitively, so a
                // full path ending in POSTGRES.EXE matches. A null entry becomes "" and never
                // matches.
                var postgresAutorise = e.ApplicationsAutorisees.Any(a =>
                    string.Equals(Path.GetFileName(a ?? ""), "postgres.exe", StringComparison.OrdinalIgnoreCase));
                if (!postgresAutorise)
                    return Attention("anti-rancongiciel", FamilleAntivirus, "Protection anti-rançongiciel",
                        "La base est protégée, mais postgres.exe n'est pas dans les applications autorisées : la base risque d'être bloquée.",
                        "Ajouter postgres.exe (dossier de la base de DalvoNo) dans « Autoriser une application via l'Accès contrôlé aux dossiers ».");
            }

            // This is also reached when coverage could not be assessed, for example on a client or
            // when the protected or allowed lists are null.
            return Ok("anti-rancongiciel", FamilleAntivirus, "Protection anti-rançongiciel",
                "« Accès contrôlé aux dossiers » activé.");
        }

        /// <summary>
        /// Vrai si <paramref name="dossier"/> est l'un des dossiers protégés ou un sous-dossier de l'un d'eux.
        /// Comparaison sans sensibilité aux majuscules, sur des chemins normalisés.
        /// </summary>
        public static bool EstCouvert(string dossier, IEnumerable<string> proteges)
        {
            // Both sides are normalised before comparing. A blank target is never covered, and
            // blank protected entries are skipped.
            var cible = Normaliser(dossier);
            if (cible.Length == 0)
                return false;
            foreach (var p in proteges ?? Enumerable.Empty<string>())
            {
                var prot = Normaliser(p);
                if (prot.Length == 0)
                    continue;
                if (string.Equals(cible, prot, StringComparison.OrdinalIgnoreCase))
                    return true;
                // The appended separator keeps "C:\Data" from covering "C:\DataX". A protected
                // root "C:\" normalises to "C:", so "C:\Data" matches through the prefix "C:\".
                if (cible.StartsWith(prot + "\\", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string Normaliser(string chemin)
        {
            // Trims spaces, turns forward slashes into backslashes and drops trailing separators.
            // For example, " C:/Base/ " becomes "C:\Base", and null becomes "".
            return (chemin ?? string.Empty).Trim().Replace('/', '\\').TrimEnd('\\');
        }

        // ── Système ────────────────────────────────────────────────────────────────────────────

        private static ControleSecurite PareFeu(EtatSecuritePoste e)
        {
            // A third-party firewall short-circuits the Windows profile check entirely.
            if (e.PareFeuTiers.Count > 0)
                return Ok("pare-feu", FamilleSysteme, "Pare-feu",
                    string.Join(", ", e.PareFeuTiers) + " actif.");

            // A null profile list means not read (Inconnu), while an empty list means every
            // profile is enabled (Ok).
            if (e.ProfilsPareFeuDesactives == null)
                return Inconnu("pare-feu", FamilleSysteme, "Pare-feu",
                    "L'état du pare-feu n'a pas pu être lu.", null);

            if (e.ProfilsPareFeuDesactives.Count == 0)
                return Ok("pare-feu", FamilleSysteme, "Pare-feu", "Pare-feu Windows actif sur tous les réseaux.");

            // Only a disabled Public profile escalates to Critique. Any other set of disabled
            // profiles gives Attention with the same remedy.
            var constat = "Pare-feu Windows désactivé pour : " + string.Join(", ", e.ProfilsPareFeuDesactives) + ".";
            // Un poste de comptoir peut être « Privé » ; « Public » (nouveau réseau accepté d'un clic)
            // est le profil qui exposerait le poste à n'importe quel réseau où on se connecte.
            if (e.ProfilsPareFeuDesactives.Contains("Public"))
                return Critique("pare-feu", FamilleSysteme, "Pare-feu", constat,
                    "Réactiver le pare-feu dans « Sécurité Windows ▸ Pare-feu et protection du réseau ». DalvoNo n'a besoin que du port de sa base, ouvert sur le réseau local.");
            return Attention("pare-feu", FamilleSysteme, "Pare-feu", constat,
                "Réactiver le pare-feu dans « Sécurité Windows ▸ Pare-feu et protection du réseau ». DalvoNo n'a besoin que du port de sa base, ouvert sur le réseau local.");
        }

        private static ControleSecurite VersionWindows(EtatSecuritePoste e)
        {
            if (e.WindowsBuild == null)
                return Inconnu("windows-version", FamilleSysteme, "Version de Windows",
                    "La version de Windows n'a pas pu être lue.", null);

            // The display name falls back to the build number when no product name was read, for
            // example "Windows (build 15000)".
            var nom = string.IsNullOrWhiteSpace(e.WindowsNom) ? $"Windows (build {e.WindowsBuild})" : e.WindowsNom;

            // Builds are compared against the two constants in order, so a build below 10240 is
            // Critique, a build from 10240 up to 21999 is Attention, and 22000 or above is Ok.
            if (e.WindowsBuild < BuildWindows10)
                return Critique("windows-version", FamilleSysteme, "Version de Windows",
                    nom + " : plus aucun correctif de sécurité depuis des années.",
                    "Passer le poste à Windows 10 ou 11 : un système sans correctifs est la première cible des rançongiciels.");

            if (e.WindowsBuild < BuildWindows11)
                return Attention("windows-version", FamilleSysteme, "Version de Windows",
                    nom + " : le support de Windows 10 a pris fin le 14/10/2025, les failles découvertes depuis ne sont plus corrigées.",
                    "Passer à Windows 11 si le poste le permet, sinon souscrire aux mises à jour de sécurité étendues (ESU) de Microsoft.");

            return Ok("windows-version", FamilleSysteme, "Version de Windows", nom + ".");
        }

        private static ControleSecurite MisesAJour(EtatSecuritePoste e, DateTime maintenant)
        {
            if (e.DerniereMiseAJour == null)
                return Inconnu("windows-mises-a-jour", FamilleSysteme, "Mises à jour Windows",
                    "La date de la dernière mise à jour n'a pas pu être lue.",
                    "Vérifier dans « Paramètres ▸ Windows Update ».");

            // Same whole-day truncation as the signatures check. An age of 60 days is still Ok, 61
            // is Attention, and 121 is Critique.
            var jours = (int)Math.Floor((maintenant - e.DerniereMiseAJour.Value).TotalDays);
            var constat = $"Dernier correctif installé le {e.DerniereMiseAJour.Value:dd/MM/yyyy} ({Jours(jours)}).";

            if (jours > MisesAJourCritiqueJours)
                return Critique("windows-mises-a-jour", FamilleSysteme, "Mises à jour Windows", constat,
                    "Lancer « Paramètres ▸ Windows Update ▸ Rechercher des mises à jour », puis redémarrer le poste en dehors des heures d'ouverture.");
            if (jours > MisesAJourAttentionJours)
                return Attention("windows-mises-a-jour", FamilleSysteme, "Mises à jour Windows", constat,
                    "Lancer « Paramètres ▸ Windows Update ▸ Rechercher des mises à jour », puis redémarrer le poste en dehors des heures d'ouverture.");
            return Ok("windows-mises-a-jour", FamilleSysteme, "Mises à jour Windows", constat);
        }

        private static ControleSecurite Uac(EtatSecuritePoste e)
        {
            if (e.UacActif == null)
                return Inconnu("uac", FamilleSysteme, "Contrôle de compte (UAC)",
                    "L'état de l'UAC n'a pas pu être lu.", null);

            // UAC follows the same three-state pattern: null gives Inconnu, false gives Critique,
            // and true gives Ok.
            if (e.UacActif == false)
                return Critique("uac", FamilleSysteme, "Contrôle de compte (UAC)",
                    "Le contrôle de compte d'utilisateur est désactivé : tout programme lancé obtient d'emblée les pleins pouvoirs.",
                    "Réactiver l'UAC (« Modifier les paramètres de contrôle de compte d'utilisateur », niveau par défaut) puis redémarrer.");

            return Ok("uac", FamilleSysteme, "Contrôle de compte (UAC)", "Activé.");
        }

        private static ControleSecurite Smb1(EtatSecuritePoste e)
        {
            if (e.Smb1Actif == null)
                return Inconnu("smb1", FamilleSysteme, "Partage de fichiers SMB1",
                    "L'état de SMB1 n'a pas pu être lu.", null);

            // For SMB1 the meaning is inverted: true (enabled) is the bad case, and false is Ok.
            if (e.Smb1Actif == true)
                return Critique("smb1", FamilleSysteme, "Partage de fichiers SMB1",
                    "Le protocole SMB1 est actif : c'est par lui que WannaCry a chiffré des milliers de postes en une nuit.",
                    "Désinstaller « Support de partage de fichiers SMB 1.0/CIFS » dans « Activer ou désactiver des fonctionnalités Windows ».");

            return Ok("smb1", FamilleSysteme, "Partage de fichiers SMB1", "Désactivé.");
        }

        // ── Accès au poste ──────────────────────────────────────────────────────────────────────

        private static ControleSecurite CompteAdministrateur(EtatSecuritePoste e)
        {
            // The display name is built before the null check but only used in the Attention and
            // Ok messages.
            var nom = string.IsNullOrWhiteSpace(e.UtilisateurWindows) ? "Le compte courant" : "Le compte « " + e.UtilisateurWindows + " »";

            if (e.UtilisateurAdministrateur == null)
                return Inconnu("compte-admin", FamilleAcces, "Compte Windows",
                    "Les droits du compte Windows n'ont pas pu être lus.", null);

            if (e.UtilisateurAdministrateur == true)
                return Attention("compte-admin", FamilleAcces, "Compte Windows",
                    nom + " est administrateur : un rançongiciel ouvert depuis une pièce jointe aurait tous les droits sur la machine.",
                    "Travailler au comptoir avec un compte Windows STANDARD et garder l'administrateur pour l'installation et la maintenance.");

            return Ok("compte-admin", FamilleAcces, "Compte Windows", nom + " est un compte standard.");
        }

        private static ControleSecurite BureauADistance(EtatSecuritePoste e)
        {
            if (e.BureauADistanceActif == null)
                return Inconnu("bureau-a-distance", FamilleAcces, "Bureau à distance (RDP)",
                    "L'état du Bureau à distance n'a pas pu être lu.", null);

            // Remote desktop that is explicitly off is Ok; null was already reported as Inconnu
            // above.
            if (e.BureauADistanceActif == false)
                return Ok("bureau-a-distance", FamilleAcces, "Bureau à distance (RDP)", "Désactivé.");

            // Avec NLA, il faut déjà connaître un compte et son mot de passe pour ouvrir une session.
            var nla = e.BureauADistanceNla != false;
            // Only an explicit false for NLA is Critique. A null NLA reading is treated as
            // enabled, which still leaves an Attention row because remote desktop is on.
            if (!nla)
                return Critique("bureau-a-distance", FamilleAcces, "Bureau à distance (RDP)",
                    "Le Bureau à distance est ouvert SANS authentification réseau (NLA) : la porte d'entrée préférée des rançongiciels.",
                    "Désactiver le Bureau à distance s'il ne sert pas ; sinon exiger la NLA et ne jamais l'ouvrir sur Internet (passer par un VPN).");

            return Attention("bureau-a-distance", FamilleAcces, "Bureau à distance (RDP)",
                "Le Bureau à distance est activé.",
                "Le désactiver s'il ne sert pas (« Paramètres ▸ Système ▸ Bureau à distance ») ; sinon ne jamais rediriger son port sur la box Internet.");
        }

        /// <summary>
        /// When the assistance flag is set, entries equal to one specific tool name
        /// (case-insensitive) are filtered out. Otherwise the collected list is used as is, and any
        /// remaining entry produces a warning.
        /// </summary>
        private static ControleSecurite PriseEnMain(EtatSecuritePoste e)
        {
            // L'assistance SoldaVo passe par RustDesk, avec son propre serveur et un mot de passe
            // propre au poste : quand elle est présente, RustDesk n'est pas compté comme risque.
            var hors = e.AssistanceSoldaVo
                ? e.OutilsPriseEnMain.Where(o => !string.Equals(o, "RustDesk", StringComparison.OrdinalIgnoreCase)).ToList()
                : e.OutilsPriseEnMain;

            // The SoldaVo-specific Ok message is shown only when RustDesk, or another listed
            // tool, was actually filtered out. With nothing installed, the generic message is
            // used.
            if (hors.Count == 0)
                return Ok("prise-en-main", FamilleAcces, "Prise en main à distance",
                    e.AssistanceSoldaVo && e.OutilsPriseEnMain.Count > 0
                        ? "Seule l'assistance SoldaVo est présente : serveur SoldaVo et mot de passe propre à ce poste."
                        : "Aucun logiciel de prise en main à distance détecté.");

            // Remaining tools are listed by name, joined with commas, in a single Attention row.
            return Attention("prise-en-main", FamilleAcces, "Prise en main à distance",
                string.Join(", ", hors) + " installé(s) : quiconque obtient l'identifiant et le mot de passe prend la main sur le poste.",
                "Désactiver l'« accès non surveillé » ou lui donner un mot de passe long et unique, activer la double authentification, et n'accepter que les connexions annoncées.");
        }

        // ── Sauvegardes ────────────────────────────────────────────────────────────────────────

        private static IEnumerable<ControleSecurite> Sauvegardes(EtatSecuritePoste e, DateTime maintenant)
        {
            // A blank or non-existent backup folder yields one Critique and ends the iterator.
            // Scheduling, per-backup freshness, off-site copy, services and same-disk checks are
            // then all skipped.
            if (string.IsNullOrWhiteSpace(e.DossierSauvegarde) || !e.DossierSauvegardeExiste)
            {
                yield return Critique("sauvegarde-dossier", FamilleSauvegarde, "Dossier de sauvegarde",
                    string.IsNullOrWhiteSpace(e.DossierSauvegarde)
                        ? "Aucun dossier de sauvegarde n'est configuré."
                        : "Le dossier de sauvegarde « " + e.DossierSauvegarde + " » n'existe pas.",
                    "Choisir un dossier dans « Paramètres ▸ Paramètres ▸ Sauvegarde », puis lancer une sauvegarde.");
                yield break;
            }

            // La planification.
            if (e.TacheSauvegardeInstallee == false)
            {
                // The nullable task flag gives three outcomes. The binary-protection check
                // (WorkerProtege) is only emitted when the task is known to be installed.
                yield return Critique("sauvegarde-planifiee", FamilleSauvegarde, "Sauvegarde automatique",
                    "La sauvegarde quotidienne automatique n'est pas installée.",
                    "Enregistrer « Paramètres ▸ Paramètres ▸ Sauvegarde » et accepter l'invite d'administrateur pour installer la tâche.");
            }
            else if (e.TacheSauvegardeInstallee == null)
            {
                yield return Inconnu("sauvegarde-planifiee", FamilleSauvegarde, "Sauvegarde automatique",
                    "La présence de la tâche de sauvegarde n'a pas pu être vérifiée.", null);
            }
            else
            {
                yield return Ok("sauvegarde-planifiee", FamilleSauvegarde, "Sauvegarde automatique",
                    "Tâche quotidienne installée.");

                // La fraîcheur de date ci-dessous dit si les sauvegardes s'écrivent — pas si le
                // programme qui les écrit est à l'abri d'une modification. On le dit aussi.
                yield return WorkerProtege(e);
            }

            // Only an explicit true raises this row; null and false produce nothing.
            if (e.ReglagesSauvegardeEnAttente == true)
            {
                yield return Attention("sauvegarde-reglages", FamilleSauvegarde, "Réglages de sauvegarde en attente",
                    "Des réglages de sauvegarde modifiés à l'écran attendent l'accord d'un administrateur : en attendant, la sauvegarde automatique applique les précédents. Si personne ne les a modifiés, quelqu'un — ou un logiciel malveillant — a tenté de le faire.",
                    "Enregistrer « Paramètres ▸ Paramètres ▸ Sauvegarde » et accepter l'invite d'administrateur, ou lancer « Sauvegarder maintenant ».");
            }

            // One row is produced per backup entry; an empty list adds no rows.
            foreach (var s in e.Sauvegardes)
            {
                // The code is the base name lowercased. A null base gives just "sauvegarde-", so
                // two such entries would share a code.
                var code = "sauvegarde-" + (s.Base ?? "").ToLowerInvariant();
                var titre = "Sauvegarde " + s.Libelle;
                if (s.DerniereLe == null)
                {
                    yield return Critique(code, FamilleSauvegarde, titre,
                        "Aucune sauvegarde de " + s.Libelle + " dans le dossier.",
                        "Lancer « Sauvegarder maintenant » dans « Paramètres ▸ Paramètres ▸ Sauvegarde ».");
                    continue;
                }
                // Backup age uses the same flooring as above. For example, 2 days 23 hours gives
                // 2, which is Ok; 3 days is Attention; 8 days is Critique.
                var jours = (int)Math.Floor((maintenant - s.DerniereLe.Value).TotalDays);
                var constat = $"Dernière copie le {s.DerniereLe.Value:dd/MM/yyyy à HH:mm} ({Jours(jours)}).";
                if (jours > SauvegardeCritiqueJours)
                    yield return Critique(code, FamilleSauvegarde, titre, constat,
                        "Vérifier que le poste serveur reste allumé à l'heure de la sauvegarde, et consulter backup.log dans le dossier de sauvegarde.");
                else if (jours > SauvegardeAttentionJours)
                    yield return Attention(code, FamilleSauvegarde, titre, constat,
                        "Vérifier que le poste serveur reste allumé à l'heure de la sauvegarde, et consulter backup.log dans le dossier de sauvegarde.");
                else
                    yield return Ok(code, FamilleSauvegarde, titre, constat);
            }

            // Le déport hors du poste : la copie hors site protège du vol du poste et de la panne du disque.
            yield return HorsSite(e, maintenant);

            // Les services Windows de DalvoNo, exécutés avec les droits SYSTEM.
            var servicesSysteme = ServicesSysteme(e);
            // ServicesSysteme returns null when neither service list has entries, and then no row
            // is yielded.
            if (servicesSysteme != null)
                yield return servicesSysteme;

            // Les sauvegardes que le compte courant peut modifier.
            if (e.SauvegardesModifiablesParUtilisateur == true)
                yield return Attention("sauvegarde-protection", FamilleSauvegarde,
                    "Sauvegardes à portée d'un rançongiciel",
                    "Le compte Windows courant peut modifier les sauvegardes : un rançongiciel lancé depuis ce compte les chiffrerait avec la base.",
                    "La sauvegarde automatique verrouille ce dossier à son prochain passage (les comptes du comptoir n'y gardent que la lecture) : vérifier que la tâche est installée, ou lancer « Sauvegarder maintenant » en acceptant l'invite d'administrateur. Un dossier sur clé USB ou disque FAT32 ne peut pas être verrouillé.");

            // The backup folder is known to be non-blank at this point. The same-disk warning
            // additionally needs a database folder, and names the backup folder's root.
            if (!string.IsNullOrWhiteSpace(e.DossierBase)
                && MemeDisque(e.DossierBase, e.DossierSauvegarde))
            {
                yield return Attention("sauvegarde-disque", FamilleSauvegarde,
                    "Sauvegardes sur le disque de la base",
                    "Les sauvegardes sont sur le même disque (" + Path.GetPathRoot(e.DossierSauvegarde) + ") que la base : une panne de ce disque emporte les deux.",
                    "Placer les sauvegardes sur un autre disque, et garder une copie hors du poste.");
            }
        }

        /// <summary>
        /// Le programme de sauvegarde automatique s'exécute-t-il depuis un dossier que seul un
        /// administrateur peut modifier ?
        /// </summary>
        private static ControleSecurite WorkerProtege(EtatSecuritePoste e)
        {
            // Only an explicit true is Ok; null and false both give Attention. A recorded note,
            // when present, is appended after the message.
            if (e.WorkerSauvegardeProtege == true)
                return Ok("sauvegarde-binaire", FamilleSauvegarde, "Programme de sauvegarde protégé",
                    "La sauvegarde automatique s'exécute depuis un dossier que seul un administrateur peut modifier.");
            return Attention("sauvegarde-binaire", FamilleSauvegarde, "Programme de sauvegarde protégé",
                "La sauvegarde automatique s'exécute depuis un dossier que le compte du comptoir peut modifier : un logiciel malveillant pourrait la détourner."
                + (string.IsNullOrWhiteSpace(e.WorkerSauvegardeConstat) ? "" : " Dernier constat : " + e.WorkerSauvegardeConstat),
                "Il s'installe de lui-même en lieu protégé à son passage de la nuit. Sinon, enregistrer « Paramètres ▸ Paramètres ▸ Sauvegarde » et accepter l'invite d'administrateur, ou contacter le support avec ce constat.");
        }

        /// <summary>Familles de services confondues : la mauvaise nouvelle prime sur la bonne.</summary>
        private static ControleSecurite ServicesSysteme(EtatSecuritePoste e)
        {
            // Les services modifiables priment sur les services déjà protégés.
            if (e.ServicesSystemeModifiables?.Count > 0)
                return Attention("services-systeme", FamilleSauvegarde, "Services DalvoNo modifiables",
                    string.Join(", ", e.ServicesSystemeModifiables)
                    + " : ces services tournent avec les droits SYSTEM depuis un dossier que le compte du comptoir peut modifier — un logiciel malveillant qui y remplacerait un fichier obtiendrait tous les droits sur le poste."
                    + (e.ServicesSystemeProteges?.Count > 0
                        ? " Déjà protégés : " + string.Join(", ", e.ServicesSystemeProteges) + "."
                        : ""),
                    "L'agent officine installe de lui-même les services en lieu protégé (Program Files) et s'y relance ; sinon, enregistrer « Paramètres ▸ Paramètres ▸ Sauvegarde » et accepter l'invite d'administrateur. La base PostgreSQL n'est protégée que sur demande (réglage ProtegerPostgres, voir la documentation) : en attendant, compte du comptoir NON administrateur et antivirus à jour.");
            // Reached only when nothing is modifiable; at least one protected service gives Ok.
            if (e.ServicesSystemeProteges?.Count > 0)
                return Ok("services-systeme", FamilleSauvegarde, "Services DalvoNo protégés",
                    string.Join(", ", e.ServicesSystemeProteges)
                    + " : exécutés depuis un dossier que seul un administrateur peut modifier (Program Files\\Soldavo).");
            return null;
        }

        /// <summary>
        /// Ancienneté de la dernière copie chiffrée déposée hors du poste, avec le message du dernier essai.
        /// </summary>
        private static ControleSecurite HorsSite(EtatSecuritePoste e, DateTime maintenant)
        {
            // The last-attempt message is appended to the no-copy, Attention and Critique texts
            // but not to the Ok text.
            var ou = string.IsNullOrWhiteSpace(e.CopieHorsSiteMessage) ? "" : " Dernier essai : " + e.CopieHorsSiteMessage;
            if (e.DerniereCopieHorsSite == null)
                return Attention("sauvegarde-hors-site", FamilleSauvegarde, "Copie hors site",
                    "Aucune copie de sauvegarde n'est connue hors du poste : un rançongiciel ou un vol emporterait la base ET ses sauvegardes." + ou,
                    "La sauvegarde automatique dépose chaque nuit une copie chiffrée sur le portail SoldaVo : vérifier que la tâche est installée, que le poste est activé (pharmacien connecté) et qu'il a accès à Internet à l'heure de la sauvegarde.");
            // Off-site age uses the same flooring: 2 days is Ok, 3 to 7 days is Attention, and 8
            // days or more is Critique.
            var jours = (int)Math.Floor((maintenant - e.DerniereCopieHorsSite.Value).TotalDays);
            var constat = $"Dernière copie chiffrée déposée sur le portail le {e.DerniereCopieHorsSite.Value:dd/MM/yyyy à HH:mm} ({Jours(jours)}).";
            if (jours > SauvegardeHorsSiteCritiqueJours)
                return Critique("sauvegarde-hors-site", FamilleSauvegarde, "Copie hors site", constat + ou,
                    "Vérifier l'accès à Internet du poste serveur à l'heure de la sauvegarde, et consulter backup.log (lignes « hors site »).");
            if (jours > SauvegardeAttentionJours)
                return Attention("sauvegarde-hors-site", FamilleSauvegarde, "Copie hors site", constat + ou,
                    "Vérifier l'accès à Internet du poste serveur à l'heure de la sauvegarde, et consulter backup.log (lignes « hors site »).");
            return Ok("sauvegarde-hors-site", FamilleSauvegarde, "Copie hors site", constat);
        }

        /// <summary>
        /// Le signal qu'un rançongiciel a commencé à chiffrer. Un incident ouvert est rouge ; une
        /// surveillance jamais démarrée ou arrêtée et des leurres manquants sont jaunes.
        /// </summary>
        private static ControleSecurite DetectionChiffrement(EtatSecuritePoste e, DateTime maintenant)
        {
            // The checks run in priority order: an open incident, then detection never started
            // (null), then stopped (false), then missing decoys, then Ok. Only the first matching
            // case is reported.
            if (e.DetectionIncidentOuvertLe != null)
                return Critique("detection-rancongiciel", FamilleAntivirus, "Détection de chiffrement",
                    $"Un chiffrement de fichiers a été détecté le {e.DetectionIncidentOuvertLe.Value:dd/MM/yyyy à HH:mm}"
                        + (string.IsNullOrWhiteSpace(e.DetectionIncidentResume)
                            ? "."
                            : " : " + e.DetectionIncidentResume)
                        + " L'incident est OUVERT : les anciennes sauvegardes ne sont plus élaguées et rien ne part hors site.",
                    "Débrancher le réseau du poste, ne pas l'éteindre, ne rien payer, appeler le support SoldaVo. Fausse alerte confirmée ⇒ le support lève l'incident (il se ferme seul après 48 h sans nouveau signe).");

            // Null means detection never started and false means stopped. Both give Attention with
            // the same remedy; the stopped case adds the last heartbeat when known.
            if (e.DetectionActive == null)
                return Attention("detection-rancongiciel", FamilleAntivirus, "Détection de chiffrement",
                    "La surveillance anti-chiffrement (fichiers-appâts, rafales de renommages) n'a jamais démarré sur ce poste.",
                    "La détection tourne dans le service BrinoVangent du poste serveur : vérifier qu'il est installé et démarré (il l'est avec l'accès mobile), et que DalvoNo est à jour.");

            if (e.DetectionActive == false)
                return Attention("detection-rancongiciel", FamilleAntivirus, "Détection de chiffrement",
                    "La surveillance anti-chiffrement est arrêtée" + (e.DetectionDerniereVieLe == null
                        ? "."
                        : $" (dernier signe de vie le {e.DetectionDerniereVieLe.Value:dd/MM/yyyy à HH:mm})."),
                    "La détection tourne dans le service BrinoVangent du poste serveur : vérifier qu'il est installé et démarré (il l'est avec l'accès mobile), et que DalvoNo est à jour.");

            // The decoy comparison needs both counts to be known. For example, 6 expected and 4 in
            // place gives "2 fichier(s)-appât sur 6"; a missing count skips this check.
            if (e.DetectionAppatsAttendus is int attendus && e.DetectionAppatsEnPlace is int enPlace
                && enPlace < attendus)
                return Attention("detection-rancongiciel", FamilleAntivirus, "Détection de chiffrement",
                    $"Surveillance active, mais {attendus - enPlace} fichier(s)-appât sur {attendus} manque(nt) : un dossier refuse l'écriture, ou quelqu'un les supprime.",
                    "Ils sont reposés automatiquement toutes les 5 min ; s'ils manquent encore, consulter detection.log dans %ProgramData%\\DalvoNo-Protege\\detection.");

            // The scope and decoy details are added only for positive counts, so the Ok text may
            // be just "Surveillance active.".
            var portee = e.DetectionDossiersSurveilles is int d && d > 0 ? $" sur {d} dossier(s)" : "";
            var leurres = e.DetectionAppatsEnPlace is int p && p > 0 ? $", {p} fichier(s)-appât en place" : "";
            return Ok("detection-rancongiciel", FamilleAntivirus, "Détection de chiffrement",
                "Surveillance active" + portee + leurres + ".");
        }

        /// <summary>
        /// Vrai si les deux chemins ont la même racine (même lecteur), sans sensibilité aux majuscules.
        /// </summary>
        public static bool MemeDisque(string a, string b)
        {
            // Compares drive roots, so "D:\Sauv" and "d:\Base" match. A relative path has an empty
            // root and never matches, and any exception while parsing a path yields false.
            try
            {
                var ra = Path.GetPathRoot(a ?? "");
                var rb = Path.GetPathRoot(b ?? "");
                // Trailing backslashes are trimmed on both sides before comparing, so "D:\" and
                // "D:" compare equal.
                return !string.IsNullOrEmpty(ra) && string.Equals(ra.TrimEnd('\\'), rb?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static ControleSecurite AccesBase(EtatSecuritePoste e)
        {
            // Inconnu is returned only when both readings are null. If one is null and the other
            // false, the result falls through to Ok.
            if (e.BaseSansMotDePasseDistant == null && e.BaseOuverteATous == null)
                return Inconnu("base-acces", FamilleBase, "Accès réseau à la base",
                    "La configuration d'accès de la base (pg_hba.conf) n'a pas pu être lue.", null);

            // Passwordless remote access is checked first, so it outranks the open-to-all warning
            // when both are true.
            if (e.BaseSansMotDePasseDistant == true)
                return Critique("base-acces", FamilleBase, "Accès réseau à la base",
                    "La base accepte des connexions SANS mot de passe depuis d'autres machines (« trust » dans pg_hba.conf).",
                    "Remplacer « trust » par « scram-sha-256 » pour toute adresse autre que 127.0.0.1, puis redémarrer le service de la base.");

            if (e.BaseOuverteATous == true)
                return Attention("base-acces", FamilleBase, "Accès réseau à la base",
                    "La base accepte des connexions depuis n'importe quelle adresse, pas seulement le réseau local.",
                    "Restreindre pg_hba.conf aux plages du réseau local (192.168.0.0/16, 10.0.0.0/8, 172.16.0.0/12).");

            return Ok("base-acces", FamilleBase, "Accès réseau à la base", "Réservée au réseau local, avec mot de passe.");
        }

        /// <summary>
        /// Zero or negative ages (a timestamp later than "maintenant") read "aujourd'hui", 1 reads
        /// "hier", and 5 reads "il y a 5 jours".
        /// </summary>
        private static string Jours(int jours)
        {
            if (jours <= 0)
                return "aujourd'hui";
            if (jours == 1)
                return "hier";
            return $"il y a {jours} jours";
        }

        /// <summary>
        /// Ok rows carry no remedy, so Remede stays null. The other three helpers pass the remedy
        /// through, and it may itself be null.
        /// </summary>
        private static ControleSecurite Ok(string code, string famille, string titre, string constat)
        {
            return new ControleSecurite { Code = code, Famille = famille, Titre = titre, Niveau = NiveauSecurite.Ok, Constat = constat };
        }

        private static ControleSecurite Inconnu(string code, string famille, string titre, string constat, string remede)
        {
            return new ControleSecurite { Code = code, Famille = famille, Titre = titre, Niveau = NiveauSecurite.Inconnu, Constat = constat, Remede = remede };
        }

        private static ControleSecurite Attention(string code, string famille, string titre, string constat, string remede)
        {
            return new ControleSecurite { Code = code, Famille = famille, Titre = titre, Niveau = NiveauSecurite.Attention, Constat = constat, Remede = remede };
        }

        private static ControleSecurite Critique(string code, string famille, string titre, string constat, string remede)
        {
            return new ControleSecurite { Code = code, Famille = famille, Titre = titre, Niveau = NiveauSecurite.Critique, Constat = constat, Remede = remede };
        }
    }
}
