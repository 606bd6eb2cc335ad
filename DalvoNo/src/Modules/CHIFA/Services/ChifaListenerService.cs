/*
 * Links the application to a separate card-reading agent process through two local named pipes.
 * StartWorkerAndListen launches the agent from the application folder if no process of that name
 * is running. It then starts an endless background loop that connects to the monitor pipe, reads
 * one JSON object per line and raises one event per message. A connection timeout relaunches the
 * agent, any other failure is logged, and every pass waits one second before reconnecting.
 * Commands travel the other way, one line per short-lived connection. Events are raised on a
 * thread-pool thread, not the UI thread.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using Newtonsoft.Json.Linq;
using DalvoNo.Models;

namespace DalvoNo.Modules.CHIFA.Services;

/// <summary>
/// Client des pipes de l'agent de lecture de carte (ChifaWorker) : démarre l'agent, lit ses
/// lignes JSON sur « ChifaPipe_Monitor » et les rend en événements carte ; les commandes
/// (« LIRE_HISTORIQUE_PUCE ») partent sur « ChifaPipe_Commandes », une ligne par connexion.
/// Les clés de l'agent (NSS, RangAD, DonneesAssure…) sont reportées sur <see cref="ClientFromChifa"/>.
/// </summary>
public class ChifaListenerService
{
    private const string PipeMonitor = "ChifaPipe_Monitor";
    private const string PipeCommandes = "ChifaPipe_Commandes";
    /// <summary>
    /// Serves both as the process name to look for and, with .exe appended, as the executable file
    /// name.
    /// </summary>
    private const string NomAgent = "ChifaWorker";

    /// <summary>
    /// Messages whose EventCard value is not listed in Traiter raise no event.
    /// </summary>
    public event Action<ClientFromChifa>? CardInserted;
    public event Action? CardReading;
    public event Action? CardRemoved;
    public event Action<DelivrancesPuce>? DelivrancesRecues;
    public event Action<string>? DelivrancesEchec;

    /// <summary>Démarre l'agent s'il n'est pas lancé, puis écoute ses messages en tâche de fond
    /// (reconnexion après chaque déconnexion).</summary>
    public void StartWorkerAndListen()
    {
        DemarrerAgent();
        // The task is neither awaited nor stored. The loop runs for the life of the process, and a
        // second call starts a second loop.
        Task.Run(BoucleEcouteAsync);
    }

    private static void DemarrerAgent()
    {
        try
        {
            // Any running process with this name counts, so no second instance is launched.
            if (Process.GetProcessesByName(NomAgent).Length > 0) return;
            string exe = Path.Combine(AppContext.BaseDirectory, NomAgent + ".exe");
            // A missing executable is skipped silently. The listen loop keeps retrying the
            // connection anyway.
            if (!File.Exists(exe)) return;
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true });
        }
        catch (Exception ex)
        {
            CarteChifaState.Journaliser("agent de lecture non démarré : " + ex.Message);
        }
    }

    private async Task BoucleEcouteAsync()
    {
        while (true)
        {
            try
            {
                // A new client is created on each pass and disposed once the read loop ends.
                using var pipe = new NamedPipeClientStream(".", PipeMonitor, PipeDirection.In);
                // Waits up to 5000 ms for the agent's server. A timeout goes to the catch below,
                // which calls DemarrerAgent again.
                await pipe.ConnectAsync(5000);
                using var lecteur = new StreamReader(pipe);
                string? ligne;
                // ReadLineAsync returns null when the agent closes its end, which ends this
                // connection.
                while ((ligne = await lecteur.ReadLineAsync()) != null)
                    Traiter(ligne);
            }
            catch (TimeoutException) { DemarrerAgent(); }
            catch (Exception ex) { CarteChifaState.Journaliser("pipe carte : " + ex.Message); }
            // The delay also follows normal disconnections, so reconnect attempts happen about
            // once a second.
            await Task.Delay(1000);
        }
    }

    /// <summary>Une ligne JSON de l'agent → l'événement correspondant ; ligne illisible ou
    /// sans « EventCard » ignorée.</summary>
    private void Traiter(string ligne)
    {
        JObject message;
        // Malformed JSON is dropped without logging.
        try { message = JObject.Parse(ligne); }
        catch (Exception) { return; }

        // A missing EventCard key gives null, which matches no case.
        switch ((string?)message["EventCard"])
        {
            case "READING":
                CardReading?.Invoke();
                break;
            case "INSERTED":
                CardInserted?.Invoke(VersClient(message));
                break;
            case "REMOVED":
                CardRemoved?.Invoke();
                break;
            case "DELIVRANCES":
                DelivrancesRecues?.Invoke(VersDelivrances(message));
                break;
            case "DELIVRANCES_ECHEC":
                // A missing message text becomes an empty string.
                DelivrancesEchec?.Invoke((string?)message["Message"] ?? "");
                break;
        }
    }

    /// <summary>Demande à l'agent de relire l'historique de la puce ; le résultat revient par
    /// <see cref="DelivrancesRecues"/> ou <see cref="DelivrancesEchec"/>. Faux si l'agent est injoignable.</summary>
    public static async Task<bool> DemanderHistoriquePuceAsync()
    {
        try
        {
            // Each command opens its own connection, writes one line and closes. The agent must
            // accept the connection within 2000 ms.
            using var pipe = new NamedPipeClientStream(".", PipeCommandes, PipeDirection.Out);
            await pipe.ConnectAsync(2000);
            using var ecrivain = new StreamWriter(pipe);
            await ecrivain.WriteLineAsync("LIRE_HISTORIQUE_PUCE");
            // Flushing before disposal pushes the line onto the pipe. True only means the line was
            // sent, not that the chip was read.
            await ecrivain.FlushAsync();
            return true;
        }
        catch (Exception)
        {
            // A timeout or any other failure returns false.
            return false;
        }
    }

    private static ClientFromChifa VersClient(JObject m)
    {
        // Missing keys give null. Missing or non-array Traitements and OrdonnancesCarte give empty
        // lists, and a missing TauxCouverture gives 0. Code is parsed as an invariant integer, so
        // "12" gives 12 and a non-numeric or missing code gives 0. Libelle is copied into CodeDCI.
        var client = new ClientFromChifa
        {
            TypeCarte = (string?)m["CardType"],
            NSS = (string?)m["NSS"],
            Rang = (string?)m["RangAD"],
            Nom = (string?)m["DonneesAssure"],
            Prenom = (string?)m["PrenomAssure"],
            DateNaissance = (string?)m["DateNaissance"],
            Adresse = (string?)m["AdresseAssure"],
            DateFinDroits = (string?)m["DateFinDroit"],
            Taux = (decimal?)m["TauxCouverture"] ?? 0m,
            Centre = (string?)m["CentreAffiliation"],
            NumSerie = (string?)m["CardSN"],
            Traitements = (m["Traitements"] as JArray ?? new JArray()).Select(t => new ClientTraitementSet
            {
                NumAffection = int.TryParse((string?)t["Code"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0,
                CodeDCI = (string?)t["Libelle"],
                Qte = (string?)t["Quantite"],
                Duree = (string?)t["DureeMois"],
            }).ToList(),
            Ordonnances = (m["OrdonnancesCarte"] as JArray ?? new JArray()).Select(o => new OrdonnanceCarte
            {
                Rang = (string?)o["Dossier"],
                Date = (string?)o["Date"],
                NumFacture = (string?)o["Facture"],
            }).ToList(),
        };
        // Dependants are built after the holder so each can copy client.TypeCarte. Their
        // treatments, prescriptions and serial number are left unset.
        client.AyantsDroits = (m["AyantsDroits"] as JArray ?? new JArray()).Select(a => new ClientFromChifa
        {
            TypeCarte = client.TypeCarte,
            NSS = (string?)a["NSSAssure"],
            Rang = (string?)a["RangAD"],
            Nom = (string?)a["NomAD"],
            Prenom = (string?)a["PrenomAD"],
            DateNaissance = (string?)a["DateNaissanceAD"],
            Adresse = (string?)a["Adresse"],
            Centre = (string?)a["CentreAffiliation"],
            DateFinDroits = (string?)a["DateFinDroit"],
            Taux = (decimal?)a["TauxCouverture"] ?? 0m,
        }).ToList();
        return client;
    }

    /// <summary>
    /// A missing CarteV2 counts as false and a missing Complete as true, so a message without that
    /// flag is treated as a complete history. Missing numbers become 0.
    /// </summary>
    private static DelivrancesPuce VersDelivrances(JObject m) => new()
    {
        NSS = (string?)m["NSS"],
        DelivrancesCarteV2 = (bool?)m["CarteV2"] ?? false,
        DelivrancesCarteComplete = (bool?)m["Complete"] ?? true,
        DelivrancesCarte = (m["Delivrances"] as JArray ?? new JArray()).Select(d => new DelivranceCarte
        {
            Rang = (string?)d["Rang"],
            NumEnr = (string?)d["NumEnr"],
            Qte = (decimal?)d["Qte"] ?? 0m,
            Duree = (decimal?)d["Duree"] ?? 0m,
            Posologie = (string?)d["Posologie"],
            Ppa = (decimal?)d["Ppa"] ?? 0m,
            DateDeliv = (string?)d["DateDeliv"],
            DatePresc = (string?)d["DatePresc"],
            NumFacture = (string?)d["NumFactDeliv"],
            CodePs = (string?)d["CodePsDeliv"],
        }).ToList(),
    };
}
