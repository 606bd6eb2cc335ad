/*
 * Holds the single card currently in the reader as process-wide static state and broadcasts its
 * changes. The reader side calls SignalerLecture when a card goes in and SetCarte once it is read.
 * It then calls AppliquerHistoriquePuce or SignalerEchecHistoriquePuce when the chip history
 * arrives, and Clear on removal. Subscribers listen to LectureCommencee, CarteChanged and
 * HistoriquePuceRecu. Each step also appends a line to a log file under the user's application
 * data folder, and logging failures are swallowed.
 */
using System.IO;
using System.Linq;

namespace DalvoNo.Modules.CHIFA.Services;

/// <summary>
/// État de la carte CHIFA lue (état, pas logique). La carte n'est pas persistée ;
/// chaque lecture et chaque retrait sont tracés dans un fichier journal.
/// </summary>
public static class CarteChifaState
{
    /// <summary>
    /// Only SetCarte and Clear replace this reference; AppliquerHistoriquePuce changes the fields
    /// of the card object it points to.
    /// </summary>
    private static ClientFromChifa? _carte;
    public static ClientFromChifa? Carte => _carte;

    /// <summary>Levé à l'insertion d'une carte : entame l'affichage d'attente.</summary>
    public static event Action? LectureCommencee;
    public static void SignalerLecture() => LectureCommencee?.Invoke();

    /// <summary>Enregistre la carte lue (+ trace légère des éléments clés reçus).</summary>
    public static void SetCarte(ClientFromChifa carte)
    {
        // The field is set before the event fires, so handlers that read Carte already see the new
        // card.
        _carte = carte;
        Tracer(carte);
        CarteChanged?.Invoke(carte);
    }

    /// <summary>Trace applicative : fichier append-only, supprimé au-delà de 512 Ko.</summary>
    public static void Journaliser(string ligne)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalvoNo");
            string log = Path.Combine(dir, "carte-chifa.log");

            var info = new FileInfo(log);
            // Once the file exceeds 512 KB it is deleted and the next append starts a new file, so
            // older lines are lost rather than archived.
            if (info.Exists && info.Length > 512 * 1024) // rotation : ne pas grossir indéfiniment
                info.Delete();

            File.AppendAllText(log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ligne}{Environment.NewLine}");
        }
        catch { /* la trace ne doit jamais perturber la lecture */ }
    }

    /// <summary>Ligne de trace de la carte lue (NSS masqué, seuls les 4 derniers chiffres).</summary>
    private static void Tracer(ClientFromChifa? carte)
    {
        try
        {
            string ligne;
            if (carte == null)
            {
                ligne = "retrait";
            }
            else
            {
                string nss = carte.NSS?.Trim() ?? string.Empty;
                // Keeps only the last four characters, so "123456789012" is logged as "…9012"; a
                // value of four characters or fewer is logged whole.
                string nssMasque = nss.Length > 4 ? nss[^4..] : nss;
                int nbTraitements = carte.Traitements?.Count() ?? 0;
                int nbDelivrances = carte.DelivrancesCarte?.Count() ?? 0;
                ligne = $"carte nss=…{nssMasque} rang={carte.Rang} type={carte.TypeCarte} traitements={nbTraitements} "
                      + $"delivrances={nbDelivrances} v2={carte.DelivrancesCarteV2} complete={carte.DelivrancesCarteComplete}";
            }
            Journaliser(ligne);
        }
        catch { /* la trace ne doit jamais perturber la lecture */ }
    }

    /// <summary>Carte retirée du lecteur.</summary>
    public static void Clear()
    {
        _carte = null;
        Tracer(null);
        CarteChanged?.Invoke(null);
    }

    /// <summary>Levé quand la lecture de la puce apporte l'historique CHIFA,
    /// ou quand elle échoue (message renseigné → l'UI affiche l'erreur en rouge).</summary>
    public static event Action<string?>? HistoriquePuceRecu;

    /// <summary>Remplace l'historique de délivrance de la carte par celui lu sur la puce,
    /// pour le NSS de la carte présente.</summary>
    public static void AppliquerHistoriquePuce(DelivrancesPuce? puce)
    {
        // The field is read once, so the checks and the writes below act on the same card object.
        var carte = _carte;
        if (puce == null || carte == null) return;
        // The NSS comparison ignores surrounding spaces and case. History for a different card, or
        // arriving after removal, is dropped without raising any event.
        if (!string.Equals(carte.NSS?.Trim(), puce.NSS?.Trim(), StringComparison.OrdinalIgnoreCase)) return; // autre carte

        carte.DelivrancesCarte = puce.DelivrancesCarte;
        carte.DelivrancesCarteV2 = puce.DelivrancesCarteV2;
        carte.DelivrancesCarteComplete = puce.DelivrancesCarteComplete;
        // The three history fields are replaced together, and the card is then flagged as having
        // its history read from the chip.
        carte.DelivrancesCarteLues = true;
        Journaliser($"puce lue : delivrances={puce.DelivrancesCarte?.Count ?? 0} v2={puce.DelivrancesCarteV2} complete={puce.DelivrancesCarteComplete}");
        // A null argument tells subscribers the read succeeded; a non-null string is an error
        // message.
        HistoriquePuceRecu?.Invoke(null);
    }

    /// <summary>La lecture de la puce a échoué : l'UI le montre (texte rouge).</summary>
    public static void SignalerEchecHistoriquePuce(string? message)
    {
        Journaliser("puce : échec — " + message);
        // A blank message is replaced by a default text, so subscribers never receive null for a
        // failure.
        HistoriquePuceRecu?.Invoke(string.IsNullOrWhiteSpace(message)
            ? "Lecture de la puce impossible." : message);
    }

    /// <summary>
    /// Levé à chaque nouvelle carte (Set) OU au retrait (null).
    /// </summary>
    public static event Action<ClientFromChifa?>? CarteChanged;
}
