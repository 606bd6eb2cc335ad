/*
 * Runs as a background worker that reads CHIFA insurance cards and reports to the main application
 * over named pipes. Card-insertion callbacks open a card session, read the insured person,
 * beneficiary, treatments, dependants and recorded acts, and push one JSON line per event through
 * the outbound pipe. An inbound pipe accepts commands; the only one handled is the on-demand read
 * of the chip's V2 dispensing history. Two locks keep order: _verrouSession serializes card
 * sessions, and _verrouCarte guards the current card number and its cached history. All output
 * goes through EnvoyerJson, which holds back the latest insertion while no client is connected and
 * delivers it once the outbound pipe connects.
 */
using System;
using System.IO.Pipes;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using APICNAS;
using CHIFA_Library;
using DalvoNo.Core.Services;

namespace DalvoNo.ChifaWorker
{
    class Program
    {
        /// <summary>
        /// Outbound pipe, assigned on a pool thread once created; every write checks it for null
        /// and for its connection state first.
        /// </summary>
        private static NamedPipeServerStream _pipeServer;
        /// <summary>
        /// Set only when a write to the main app fails; Main blocks on it, so setting it lets the
        /// process leave Main.
        /// </summary>
        private static ManualResetEventSlim _exitEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Outbound pipe name, from the worker to the application, carrying one JSON line per
        /// message.
        /// </summary>
        private const string PIPE_NAME = "ChifaPipe_Monitor";
        /// <summary>
        /// Inbound pipe name; each connection carries a single command line.
        /// </summary>
        private const string PIPE_COMMANDES = "ChifaPipe_Commandes";
        /// <summary>
        /// Insurance number of the card last read successfully, or null when no card is known;
        /// guarded by _verrouCarte together with _historiquePuce.
        /// </summary>
        private static string _nssCourant;
        /// <summary>
        /// Cached history JSON for the current card, kept only after a complete read; cleared on
        /// removal and on each new insertion.
        /// </summary>
        private static string _historiquePuce;
        /// <summary>
        /// Held for the whole life of a card session, so insertion reads and history reads never
        /// have sessions open at the same time.
        /// </summary>
        private static readonly object _verrouSession = new object();
        private static readonly object _verrouCarte = new object();

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool SetDllDirectory(string lpPathName);

        [STAThread]
        static void Main(string[] args)
        {
            // The working directory and the native DLL search path point at the CHIFA install
            // before the service is created, so its dependencies resolve from there;
            // AssemblyResolve covers managed assemblies not found next to the worker.
            Directory.SetCurrentDirectory(CHIFA_DIR);
            SetDllDirectory(CHIFA_DIR);
            AppDomain.CurrentDomain.AssemblyResolve += ResolveChifaDlls;

            try
            {
                var chifaService = new ChifaNativeService();
                
                // handling events from Service
                chifaService.CardInserted += OnCardInserted;
                chifaService.CardRemoved += OnCardRemoved;
                
                // Handlers are attached before Start, so events raised as soon as monitoring
                // begins already reach them.
                chifaService.Start();

                // Pipe Server setup
                Task.Run(() => {
                    // Only one client connection is accepted on this pipe; if that client drops,
                    // Ecrire ends the worker instead of waiting for a new client.
                    _pipeServer = new NamedPipeServerStream(PIPE_NAME, PipeDirection.Out);
                    Console.WriteLine("Worker Started. Waiting for Main App connection...");
                    _pipeServer.WaitForConnection();
                    Console.WriteLine("Connected");
                    Trace("pipe connecté");
                    // An insertion read before the application connected is delivered now, so a
                    // card already in the reader when the app starts still appears.
                    LivrerInsertionEnAttente();
                });

                // Commands run on their own loop, so a command pipe waiting for a client never
                // blocks the outbound connection or the card callbacks.
                Task.Run(() => BoucleCommandes());

                // Blocks the main thread until the exit event is set; the worker runs through the pipe tasks and
                // card callbacks.
                _exitEvent.Wait();
            }
            catch (Exception ex)
            {
                // Only exceptions thrown on this thread during setup reach here; after logging,
                // Main returns and the worker exits.
                Console.WriteLine($"FATAL ERROR: {ex}");
                Trace($"FATAL ERROR: {ex}");
            }
        }

        /// <summary>
        /// Reads specific treatments stored in three groups of up to ten slots each. Within a
        /// group, the first slot with a blank name ends that group and reading moves on to the next
        /// one; names in slots 1–2 of group 1 and none in group 2 yield two entries, then whatever
        /// group 3 holds. Exceptions from Lire_TRAIT are not caught here and abort the whole card
        /// read.
        /// </summary>
        private static IEnumerable<TRAIT> GetTraitementSpecifique(Session session)
        {
            var liste = new List<TRAIT>();
            for (int index = 1; index <= 3; index++)
            {
                for (int j = 1; j <= 10; j++)
                {
                    var traitement = new TRAIT();
                    traitement.Lire_TRAIT(session, index, j);

                    // ?.Trim() turns a null name into null, so null, empty and whitespace-only
                    // names all end the group.
                    if (string.IsNullOrEmpty(traitement.CS_ALD_TRAIT_NOM?.Trim()))
                        break;

                    liste.Add(traitement);
                }
            }
            return liste;
        }

        /// <summary>
        /// Numéro de série de la carte (GetCardInfo), normalisé :
        /// hexadécimal majuscule sans zéros de tête (ex. « 30F34E84 »).
        /// </summary>
        private static string LireNumSerieCarte(Session session)
        {
            // Any failure of GetCardInfo is swallowed so a missing serial never aborts the card
            // read; the caller then sends an empty CardSN.
            try
            {
                object isCardAbsent = false;
                byte[] info = session.GetCardInfo(ref isCardAbsent);
                if (info != null && info.Length > 0)
                {
                    // Bytes become uppercase hex without separators, then leading zeros are
                    // dropped: bytes 00 30 F3 4E give "0030F34E", then "30F34E". An all-zero
                    // buffer trims to empty and falls through to the empty result.
                    string hex = BitConverter.ToString(info).Replace("-", "").TrimStart('0');
                    if (hex.Length > 0)
                        return hex;
                }
            }
            catch { }
            return "";
        }

        // Hardware removed event callback
        static void OnCardRemoved()
        {
            // Dropping both values makes a later history command answer that no card is inserted.
            lock (_verrouCarte) { _nssCourant = null; _historiquePuce = null; }
            SendDataToMainApp(new { EventCard = "REMOVED" });
        }

        /// <summary>
        /// Collects the card's recorded acts as Dossier/Date/Facture entries. First come up to ten
        /// acts of the beneficiary, filed under dossier "00" when an act carries no dependant code,
        /// then up to ten acts for each of six dependant slots. In every list the first blank date
        /// ends that list. Read errors are ignored and leave the slot's fields empty, so a failing
        /// slot behaves like the end of its list.
        /// </summary>
        private static List<object> GetOrdonnancesCarte(Session session, List<AD> ads)
        {
            var resultats = new List<object>();
            for (int z = 1; z <= 10; z++)
            {
                var actsAssure = new CONSO_BENEF();
                try { actsAssure.Lire_CONSO_BENEF(session, z); } catch { /* lecture tolérante */ }
                if (string.IsNullOrWhiteSpace(actsAssure.CS_ACTEBENEF_DATE_ACTE)) break;
                resultats.Add(new
                {
                    Dossier = string.IsNullOrWhiteSpace(actsAssure.CS_ACTEBENEF_AD_ACTE) ? "00" : actsAssure.CS_ACTEBENEF_AD_ACTE.Trim(),
                    Date = actsAssure.CS_ACTEBENEF_DATE_ACTE.Trim(),
                    Facture = (actsAssure.CS_ACTEBENEF_FACTURE_ACTE ?? "").Trim()
                });
            }

            for (int j = 1; j <= 6; j++)
            {
                // Le j-ième ayant droit lu fournit le rang du dossier ; à défaut, le code bénéficiaire de l'acte.
                string rangAyantDroit = ads != null && ads.Count >= j && ads[j - 1]?.CS_AD_RANG_AD != null ? ads[j - 1].CS_AD_RANG_AD.Trim() : "";
                for (int z = 1; z <= 10; z++)
                {
                    var actsAD = new CONSO_AD();
                    try { actsAD.Lire_CONSO_AD(session, j, z); } catch { /* lecture tolérante */ }
                    if (string.IsNullOrWhiteSpace(actsAD.CS_ACTEAD_DATE_AD_ACTE)) break;
                    string dossier = !string.IsNullOrEmpty(rangAyantDroit) ? rangAyantDroit : (actsAD.CS_ACTEAD_CODEBENEFICIARE_AD_ACTE ?? "").Trim();
                    resultats.Add(new
                    {
                        Dossier = dossier,
                        Date = actsAD.CS_ACTEAD_DATE_AD_ACTE.Trim(),
                        Facture = (actsAD.CS_ACTEAD_NUMFACTURE_AD_ACTE ?? "").Trim()
                    });
                }
            }
            return resultats;
        }

        // Commandes émanant de l'application (ex. lecture à la demande de l'historique).
        private static void BoucleCommandes()
        {
            // Each pass creates a fresh server instance, serves one client and disposes it, so
            // every command needs a new connection.
            while (true)
            {
                try
                {
                    using (var serveur = new NamedPipeServerStream(PIPE_COMMANDES, PipeDirection.In))
                    {
                        serveur.WaitForConnection();
                        string commande;
                        // Only the first line is read; disposing the reader also closes this pipe
                        // instance.
                        using (var lecteur = new StreamReader(serveur)) commande = lecteur.ReadLine();
                        // Unknown commands are ignored. The read runs on a pool thread, so the
                        // loop can accept the next connection while a slow card session is open.
                        if (commande == "LIRE_HISTORIQUE_PUCE")
                            Task.Run(() => LireHistoriquePuce());
                    }
                }
                catch (Exception ex) { Trace("commande : " + ex.Message); Thread.Sleep(1000); }
            }
        }

        // Historique de la puce (V2) : lu à la demande de l'application, mémorisé pour la carte courante.
        private static void LireHistoriquePuce()
        {
            string nss;
            string historique;
            // The card number and the cache are read as a consistent pair, and _verrouCarte is not
            // held during the card session.
            lock (_verrouCarte) { nss = _nssCourant; historique = _historiquePuce; }
            if (nss == null)
            {
                SendDataToMainApp(new { EventCard = "DELIVRANCES_ECHEC", Message = "Aucune carte insérée." });
                return;
            }
            // Historique déjà lu pour cette carte : pas de nouvelle session.
            if (historique != null)
            {
                // A cached history is resent as is, without touching the card.
                EnvoyerJson(historique);
                return;
            }

            // Waits for any insertion read in progress, since both paths open card sessions.
            lock (_verrouSession)
            {
                Session session = null;
                try
                {
                    session = OpenSessionWithRetry(TypeSession.OUVERTURE);
                    var lecture = DelivrancesCarte.Lire(session);
                    // The session is closed right after the read and the variable nulled, so the
                    // card is released before serialization and the finally block does not close
                    // it again.
                    session.Fermer();
                    session = null;

                    Trace($"puce V2 lue à la demande : {lecture.DureeMs} ms ({lecture.Delivrances.Count} délivrances, " +
                          $"V2={lecture.CarteV2}, complet={lecture.Complete})");

                    string json = JsonConvert.SerializeObject(new
                    {
                        EventCard = "DELIVRANCES",
                        NSS = nss,
                        Delivrances = ProjeterDelivrances(lecture),
                        CarteV2 = lecture.CarteV2,
                        Complete = lecture.Complete
                    });

                    lock (_verrouCarte)
                    {
                        // If the card was removed or another card inserted during the read, the
                        // result is dropped without a message; finally still runs, with session
                        // already null.
                        if (_nssCourant != nss) return; // la carte a changé (ou retirée) entre-temps
                        // Partial reads are sent but not cached, so the next request reads the
                        // card again.
                        if (lecture.Complete) _historiquePuce = json; // mémorisé : plus de session pour cette carte
                    }
                    EnvoyerJson(json);
                }
                catch (Exception ex)
                {
                    Trace("puce V2 : " + ex.Message);
                    // TimeoutException comes from OpenSessionWithRetry once all attempts have
                    // failed, and gets the message asking to retry after the current invoice; any
                    // other failure gets the generic message.
                    SendDataToMainApp(new
                    {
                        EventCard = "DELIVRANCES_ECHEC",
                        Message = ex is TimeoutException
                            ? "Carte occupée par CHIFA : réessayez une fois la facture terminée."
                            : "Lecture de la puce impossible."
                    });
                }
                finally { session?.Fermer(); }
            }
        }

        // Délivrances de la plus récente à la plus ancienne, dates au format ISO.
        private static List<object> ProjeterDelivrances(LectureDelivrances lecture)
        {
            // Deliveries without a date sort as DateTime.MinValue, so they come last.
            return lecture.Delivrances
                .OrderByDescending(d => d.DateDeliv ?? DateTime.MinValue)
                .Select(d => (object)new
                {
                    d.Rang, d.NumEnr, d.Qte, d.Duree, d.Posologie, d.Ppa,
                    DateDeliv = d.DateDeliv?.ToString("yyyy-MM-dd"),
                    DatePresc = d.DatePresc?.ToString("yyyy-MM-dd"),
                    d.NumFactDeliv, d.CodePsDeliv
                })
                .ToList();
        }

        // Hardware inserted event callback
        static void OnCardInserted(ChifaData assures)
        {
            // Insertion reads run under the session lock, so an on-demand history read never opens
            // a session while this one is open.
            lock (_verrouSession)
                LireCarteInseree(assures);
        }

        private static void LireCarteInseree(ChifaData assures)
        {
            Trace("carte détectée → lecture");
            // Lecture en cours.
            SendDataToMainApp(new { EventCard = "READING" });
            // Measures the session time reported in the trace once the session is closed.
            var chrono = System.Diagnostics.Stopwatch.StartNew();
            Session session = null;
            try
            {
                session = OpenSessionWithRetry(TypeSession.OUVERTURE);
                var assure = new AS();
                var traitement = new TRAIT();
                var beneficiaire = new BENEF();
                var ayantsDroits = new List<AD>();

                // These reads are not guarded individually; any exception aborts the card read and
                // reaches the catch below.
                assure.Lire_AS(session);
                beneficiaire.Lire_BENEF(session);
                var listeTraitement = GetTraitementSpecifique(session);

                // Dependants are read only for type "0" cards, in up to six slots, stopping at the
                // first blank rank.
                if (assure.CS_ADMIN_TYPE == "0")
                {
                    for (int indexAd = 1; indexAd <= 6; indexAd++)
                    {
                        var ayantDroit = new AD();
                        ayantDroit.Lire_AD(session, indexAd);

                        // Last AD line is normally empty.
                        if (string.IsNullOrWhiteSpace(ayantDroit.CS_AD_RANG_AD))
                            break;

                        ayantsDroits.Add(ayantDroit);
                    }
                }

                // The serial number and recorded acts are read while the session is still open; it
                // is closed before the JSON is built and sent.
                string numSerieCarte = LireNumSerieCarte(session);
                var ordonnancesCarte = GetOrdonnancesCarte(session, ayantsDroits);

                session?.Fermer();
                Trace($"carte lue : session {chrono.ElapsedMilliseconds} ms");

                // The new card number is recorded and the previous card's cached history cleared
                // only after a successful read, so history commands refer to this card.
                lock (_verrouCarte) { _nssCourant = assure.CS_ASSURE_NUMERO; _historiquePuce = null; }

                // Statuts 0109, 0120, 0406, 0408, 0110, 0117, 0502 => Priority to insured
                string priorityStatuses = "0108,0109,0115,0403,0106,0107,0110,0116,0117,0120,0401,0402,0405,0406,0407,0408,0114,0502";
                // Status and position are concatenated and looked up by substring in the list:
                // status "01" with position "09" gives "0109", which appears, so IsPriority is
                // true.
                string strkey = assure.CS_ASSURANCE_STATUT + assure.CS_ASSURANCE_POSITION;
                bool isPriority = priorityStatuses.Contains(strkey);

                // Type "0" sends the insured person with rank "00" plus the dependants; type "1"
                // takes number, name and birth date from the beneficiary record and has no
                // dependant list; any other type sends nothing after READING.
                switch (assure.CS_ADMIN_TYPE)
                {
                    case "0":
                        // TauxCouverture maps code "1" to 0.8, "2" to 1 and any other value to 0;
                        // each dependant uses the same mapping on its own code.
                        SendDataToMainApp(new {
                            EventCard = "INSERTED",
                            CardType = "0",
                            NSS = assure.CS_ASSURE_NUMERO,
                            RangAD = "00",
                            DonneesAssure = assure.CS_ASSURE_NOMLA,
                            PrenomAssure = assure.CS_ASSURE_PRENOMLA,
                            DateNaissance = assure.CS_ASSURE_DATENAISSANCE,
                            AdresseAssure = beneficiaire.CS_BENEFICIAIRE_ADRESSE,
                            CentreAffiliation = assure.CS_ASSURANCE_CENTREAFFI,
                            DateFinDroit = assure.CS_DROITS_DATEFIN,
                            TauxCouverture = assure.CS_DROITS_TAUX == "1" ? 0.8 : (assure.CS_DROITS_TAUX == "2" ? 1 : 0),
                            IsPriority = isPriority,
                            CardSN = numSerieCarte,
                            Traitements = listeTraitement.Select(t => new {
                                Code = t.CS_ALD,
                                Libelle = t.CS_ALD_TRAIT_NOM,
                                Quantite = t.CS_ALD_TRAIT_QUANTITE,
                                DureeMois = t.CS_ALD_TRAIT_DUREE
                            }),
                            AyantsDroits = ayantsDroits.Select(ayantdroit => new {
                                NSSAssure = assure.CS_ASSURE_NUMERO,
                                RangAD = ayantdroit.CS_AD_RANG_AD,
                                NomAD = ayantdroit.CS_AD_NOMLA_AD,
                                PrenomAD = ayantdroit.CS_AD_PRENOMLA_AD,
                                DateNaissanceAD = ayantdroit.CS_AD_DATENAISSANCE_AD,
                                Adresse = beneficiaire.CS_BENEFICIAIRE_ADRESSE,
                                CentreAffiliation = assure.CS_ASSURANCE_CENTREAFFI,
                                DateFinDroit = ayantdroit.CS_AD_DATEFIN_AD,
                                TauxCouverture = ayantdroit.CS_AD_TAUX_AD == "1" ? 0.8 : (ayantdroit.CS_AD_TAUX_AD == "2" ? 1 : 0)
                            }),
                            OrdonnancesCarte = ordonnancesCarte
                        });
                        break;
                    case "1":
                        SendDataToMainApp(new {
                            EventCard = "INSERTED",
                            CardType = "1",
                            NSS = assure.CS_ASSURE_NUMERO,
                            NSSBenef = beneficiaire.CS_BENEFICIAIRE_NUMERO,
                            DonneesAssure = beneficiaire.CS_BENEFICIAIRE_NOMLA,
                            PrenomAssure = beneficiaire.CS_BENEFICIAIRE_PRENOMLA,
                            DateNaissance = beneficiaire.CS_BENEFICIAIRE_DATENAISSANCE,
                            AdresseAssure = beneficiaire.CS_BENEFICIAIRE_ADRESSE,
                            CentreAffiliation = assure.CS_ASSURANCE_CENTREAFFI,
                            DateFinDroit = assure.CS_DROITS_DATEFIN,
                            TauxCouverture = assure.CS_DROITS_TAUX == "1" ? 0.8 : (assure.CS_DROITS_TAUX == "2" ? 1 : 0),
                            IsPriority = isPriority,
                            CardSN = numSerieCarte,
                            Traitements = listeTraitement.Select(t => new {
                                Code = t.CS_ALD,
                                Libelle = t.CS_ALD_TRAIT_NOM,
                                Quantite = t.CS_ALD_TRAIT_QUANTITE,
                                DureeMois = t.CS_ALD_TRAIT_DUREE
                            }),
                            OrdonnancesCarte = ordonnancesCarte
                        });
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Trace("échec de lecture de la carte : " + ex.Message);
                // The worker must remain alive after a transient native or removal error.
                SendDataToMainApp(new { EventCard = "REMOVED" });
                // REMOVED goes first, so the app treats a failed read like a removal, and a
                // pending insertion held while disconnected is cleared; the exception message
                // follows as a separate line without an EventCard.
                SendDataToMainApp(new { Message = ex.Message });
            }
            finally
            {
                // Releases the session when a read throws before the explicit close.
                session?.Fermer();
            }
        }

        /// <summary>
        /// Any non-APICNAS exception propagates on its first occurrence. After 50 failures with
        /// APICNASException the caller gets a TimeoutException, which LireHistoriquePuce turns into
        /// a "card busy" message.
        /// </summary>
        private static Session OpenSessionWithRetry(TypeSession type)
        {
            const int attempts = 50;
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    return Session.Ouvrir(type);
                }
                catch (APICNASException)
                {
                    // Transient lock by CHIFA Software. Retry for up to ~300 ms.
                    System.Threading.Thread.Sleep(6);
                }
                catch (Exception)
                {
                    throw;
                }
            }

            throw new TimeoutException("La carte est verrouillée ou le lecteur n'est pas disponible après plusieurs tentatives.");
        }

        /// <summary>
        /// Used for the working directory, the native DLL search path and assembly resolution; as a
        /// static initializer it is set before Main reads it.
        /// </summary>
        private static readonly string CHIFA_DIR = @"D:\CHIFA_OFFICINE";

        // Trace diagnostique dans le journal partagé de l'application (%APPDATA%\DalvoNo\chifa-worker.log).
        private static void Trace(string message)
        {
            // Once the log grows past 512 KiB (524288 bytes) it is deleted and restarted with this
            // line; any I/O error is swallowed so tracing never stops the worker.
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalvoNo");
                string log = Path.Combine(dir, "chifa-worker.log");
                var info = new FileInfo(log);
                if (info.Exists && info.Length > 512 * 1024) info.Delete();
                File.AppendAllText(log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>
        /// Serializes every write to the outbound pipe and every change to _insertionEnAttente.
        /// </summary>
        private static readonly object _verrouEnvoi = new object();
        /// <summary>
        /// JSON of the latest INSERTED event produced while no client was connected; null when
        /// nothing is pending.
        /// </summary>
        private static string _insertionEnAttente;

        // Livre l'insertion mémorisée dès qu'un pipe est disponible (l'appli peut démarrer après l'insertion).
        private static void LivrerInsertionEnAttente()
        {
            lock (_verrouEnvoi)
            {
                // Clearing the slot before writing, under the same lock, delivers a pending
                // insertion at most once.
                if (_insertionEnAttente == null) return;
                string json = _insertionEnAttente;
                _insertionEnAttente = null;
                Ecrire(json);
                Trace("insertion en attente livrée");
            }
        }

        private static void SendDataToMainApp(object data)
        {
            EnvoyerJson(JsonConvert.SerializeObject(data));
        }

        private static void EnvoyerJson(string json)
        {
            lock (_verrouEnvoi)
            {
                // While disconnected, only INSERTED and REMOVED change the pending slot, and every
                // other message is dropped; the text match relies on Json.NET's compact default
                // output, with no space around the colon.
                if (_pipeServer == null || !_pipeServer.IsConnected)
                {
                    // Sans application connectée, la dernière insertion est mémorisée
                    // pour être livrée à la connexion du pipe.
                    if (json.Contains("\"EventCard\":\"INSERTED\""))
                        _insertionEnAttente = json;
                    else if (json.Contains("\"EventCard\":\"REMOVED\""))
                        _insertionEnAttente = null; // la carte a disparu entre-temps
                    return;
                }
                // Written under the send lock, so lines from different threads never interleave.
                Ecrire(json);
            }
        }

        // Appelées sous _verrouEnvoi.
        private static void Ecrire(string json)
        {
            // Checked here as well because LivrerInsertionEnAttente calls this directly.
            if (_pipeServer == null || !_pipeServer.IsConnected) return;
            try
            {
                // The writer is flushed but not disposed, since disposing a StreamWriter closes
                // the pipe stream it wraps.
                var writer = new StreamWriter(_pipeServer);
                writer.WriteLine(json);
                writer.Flush();
            }
            catch (IOException)
            {
                // Main app likely closed: explicitly stop the async host.
                _pipeServer.Disconnect();
                _exitEvent.Set();
            }
        }

        // Shared CHIFA assemblies are loaded from the manufacturer directory when run as worker.
        private static System.Reflection.Assembly ResolveChifaDlls(object sender, ResolveEventArgs args)
        {
            // Only the simple name is used, so any requested version is served by the DLL in
            // CHIFA_DIR; returning null lets the load fail as it normally would.
            var simpleName = new System.Reflection.AssemblyName(args.Name).Name;
            string candidate = Path.Combine(CHIFA_DIR, simpleName + ".dll");
            return File.Exists(candidate) ? System.Reflection.Assembly.LoadFrom(candidate) : null;
        }
    }
}
