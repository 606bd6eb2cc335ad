using System.Diagnostics;
using System.Text;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Security.Services;
using DalvoNo.Infrastructure.Agent;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.Configurations.Postes;

namespace DalvoNo.Modules.Core.Notifications
{
    /// <summary>
    /// Notifie le pharmacien (chat Telegram dédié).
    ///
    /// La livraison est confiée au service Agent, qui reprend les messages déposés dans la file
    /// d'envoi : le poste qui déclenche l'alerte peut être fermé juste après, le message part quand même.
    ///  — Alerte automatique (produit manquant) : discrète, sans bouton.
    ///  — Alerte sur demande (commande client) : texte simple, sans bouton.
    /// </summary>
    public class PharmacistNotifier
    {
        private readonly ISecurityService? _securite;

        // Telegram : 4096 caractères max par message.
        private const int MaxLignesParMessage = 25;
        /// <summary>
        /// 3200 stays well below 4096 so that the header suffix and the signature fit.
        /// </summary>
        private const int MaxCaracteresParMessage = 3200;

        public PharmacistNotifier(ISecurityService? securite = null)
        {
            _securite = securite;
        }

        /// <summary>Notification « produits manquants » d'une vente (ELP), avec motif + échéance.
        /// Snapshot des noms : instance figée à la vente, produits éphémères ELP supprimés juste après.</summary>
        public async Task NotifyMissingProductsAsync(
            SortieVenteChifaSet instance,
            IEnumerable<ProduitsManquantsSet> produits)
        {
            string? chatId = ParametresCache.Current?.TelegramChatIdPharmacien?.Trim();
            // Without a configured chat id, the alert is dropped silently and nothing is queued.
            if (string.IsNullOrWhiteSpace(chatId) || instance == null)
                return;

            var liste = produits?.Where(p => p != null).ToList();
            if (liste == null || liste.Count == 0)
                return;

            // nss stays null when the sale cannot be read, and the NSS part is then left out of
            // the client line.
            string client = "—", nss = null!;
            string motif = instance.MotifsInstance!;
            DateTime? echeance = instance.DateEcheance;
            DateTime date = instance.Date;
            var nomsParProduit = new Dictionary<Guid, string>();

            try
            {
                await using (var db = new AppDbContext())
                {
                    // Empty ids are dropped so no query is made for lines with no linked product.
                    // Distinct removes duplicates when one product appears on several lines.
                    var ids = liste.Select(l => l.ProduitId).Distinct().Where(id => id != Guid.Empty).ToList();

                    var inst = await db.Set<SortieVenteChifaSet>().AsNoTracking()
                        .Where(s => s.Id == instance.Id)
                        .Select(s => new
                        {
                            s.Date, s.MotifsInstance, s.DateEcheance,
                            s.ClientSet.Nom, s.ClientSet.Prenom, s.ClientSet.NSS
                        })
                        .FirstOrDefaultAsync();
                    // Values read from the database replace the snapshot taken at the sale. If the
                    // row is gone or the read fails, the snapshot is kept.
                    if (inst != null)
                    {
                        date = inst.Date;
                        // The motive may come back null here; the message then shows "—".
                        motif = inst.MotifsInstance;
                        echeance = inst.DateEcheance;
                        string nom = $"{inst.Nom} {inst.Prenom}".Trim();
                        if (!string.IsNullOrWhiteSpace(nom))
                            client = nom;
                        nss = inst.NSS;
                    }

                    // The query is skipped when no line has a usable id.
                    if (ids.Count > 0)
                        nomsParProduit = await db.Set<ProduitSet>().AsNoTracking()
                            .Where(p => ids.Contains(p.Id))
                            .ToDictionaryAsync(p => p.Id, p => p.NomCommercial!);
                }
            }
            catch (Exception)
            {
                // Lecture impossible : on garde les valeurs figées à la vente.
            }

            // This is the total quantity over all lines, so repeated products are counted on each
            // line.
            int totalQte = liste.Sum(l => l.Qte);

            // The name is chosen in this order: the name stored on the line, then the name read
            // from the database, then the navigation property. Null means the message shows
            // "Produit non identifié".
            string? nomProduit(ProduitsManquantsSet p)
            {
                if (!string.IsNullOrWhiteSpace(p.NomCommercial))
                    return p.NomCommercial;
                if (!nomsParProduit.TryGetValue(p.ProduitId, out var nom) || string.IsNullOrWhiteSpace(nom))
                    return string.IsNullOrWhiteSpace(p.Produit?.NomCommercial) ? null : p.Produit.NomCommercial;
                return nom;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"🔴 Produits manquants — Instance #{instance.Id}");
            sb.AppendLine($"👤 Client : {client}{(string.IsNullOrWhiteSpace(nss) ? "" : $" (NSS {nss})")}");
            sb.AppendLine($"📅 Date : {date:dd/MM/yyyy HH:mm}");
            sb.AppendLine($"📝 Motif : {(string.IsNullOrWhiteSpace(motif) ? "—" : motif)}");
            sb.AppendLine($"⏳ Échéance : {echeance?.ToString("dd/MM/yyyy") ?? "—"}");
            sb.AppendLine();
            sb.AppendLine($"💊 {liste.Count} produit(s) à commander — {totalQte} unité(s) au total :");
            foreach (var p in liste)
                sb.AppendLine($"   • {nomProduit(p) ?? "Produit non identifié"}  ×{p.Qte}");
            // Pas de bouton « Produit livré » : l'alerte manquants est une info de commande
            // au pharmacien, pas une attente client à clôturer.
            await EnfilerAsync(chatId, sb.ToString(), estTest: false);
        }

        /// <summary>Notification « commande client » enregistrée en ligne (cahier spécial).</summary>
        public async Task NotifyCommandeClientAsync(CommandeClientSet commande, string nomProduit)
        {
            string? chatId = ParametresCache.Current?.TelegramChatIdPharmacien?.Trim();
            // No chat id or no order means nothing is sent.
            if (string.IsNullOrWhiteSpace(chatId) || commande == null)
                return;

            // The typed client name comes first, then the linked client's name, then "—".
            string client = !string.IsNullOrWhiteSpace(commande.NomClient)
                ? commande.NomClient
                : (commande.Client != null ? $"{commande.Client.Nom} {commande.Client.Prenom}".Trim() : "—")!;

            var sb = new StringBuilder();
            sb.AppendLine("🛒 Commande client");
            sb.AppendLine($"Produit : {nomProduit} — Qté : {commande.Qte}");
            sb.AppendLine($"Client : {client}{(string.IsNullOrWhiteSpace(commande.Telephone) ? "" : $" ({commande.Telephone})")}");
            sb.AppendLine($"Demandé le : {commande.DateDemande:dd/MM/yyyy HH:mm}");
            sb.AppendLine($"Commentaire : {(string.IsNullOrWhiteSpace(commande.Commentaire) ? "—" : commande.Commentaire)}");

            await EnfilerAsync(chatId, sb.ToString(), estTest: false);
        }

        /// <summary>
        /// Teste un chat Telegram (bouton « Tester » de la fiche Paramétrage) : vérifie d'abord que
        /// le service Agent est JOIGNABLE — sinon le message ne pourrait jamais être
        /// livré. Puis enfile un message de test, et attend de confirmer qu'il a bien été
        /// traité (livré ou en échec permanent). Retour explicite : on ne prétend plus jamais
        /// « en file d'attente » sans savoir si l'agent tourne.
        /// </summary>
        public async Task<(bool Ok, string Message)> SendTestAsync(string targetId)
        {
            targetId = targetId?.Trim();
            if (string.IsNullOrWhiteSpace(targetId))
                return (false, "Chat ID vide.");

            // ADemarre is true only when the service has just been started. It selects the longer
            // 50 s wait instead of 25 s.
            var (pret, avertissement, aDemarre) = await VerifierAgentAsync();
            if (!pret)
                return (false, avertissement!);

            int id;
            try
            {
                // The test row is flagged EstTest so it can be told apart from real alerts in the
                // queue.
                id = await EnfilerAsync(targetId, "✅ Test DalvoNo : ce chat recevra les alertes produits manquants / commandes client.", estTest: true);
            }
            catch (Exception ex)
            {
                return (false, $"Impossible de déposer le test : {ex.Message}");
            }

            // Le test n'est pas urgent : le service peut tout juste démarrer,
            // ou l'appareil revenir en ligne — on laisse un délai confortable.
            DateTime echeance = DateTime.Now + (aDemarre ? DelaiTestApresDemarrage : DelaiTest);
            // The row is polled about once a second until the deadline. With DelaiTest that is
            // about 25 reads.
            while (DateTime.Now < echeance)
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                try
                {
                    await using var db = new AppDbContext();
                    var ligne = await db.NotificationTelegramOutbox.AsNoTracking().FirstOrDefaultAsync(n => n.Id == id);
                    // EnvoyeLe is set once the agent has handled the row, whether it succeeded or
                    // failed for good. Until then the loop keeps waiting.
                    if (ligne?.EnvoyeLe != null)
                    {
                        // Only an explicit true counts as delivered; null or false is reported as
                        // a failure.
                        bool ok = ligne.Succes == true;
                        string verbe = ok ? "Message livré" : "Échec de l'envoi";
                        string msg = string.IsNullOrWhiteSpace(ligne.Reponse)
                            ? (ok
                                ? "Message livré. Vérifiez Telegram, puis Enregistrer."
                                : "Échec de l'envoi.")
                            : (ok
                                ? $"{verbe} à « {ligne.Reponse} ». Vérifiez Telegram, puis Enregistrer."
                                : $"{verbe} : {ligne.Reponse}");
                        return (ok, msg);
                    }
                }
                catch (Exception) { }
            }

            // The deadline has passed without the row being handled. The test row stays queued.
            return (false,
                "Le message n'est pas encore parti. L'envoi reprendra tout seul dès que la connexion "
                + "Internet du poste serveur sera rétablie — réessayez dans un moment.");
        }

        /// <summary>
        /// Le service Agent envoie les alertes Telegram : sans lui, le message resterait
        /// indéfiniment dans la file. Ce contrôle (appelé juste avant l'envoi du test) :
        ///  — relance le service S'IL EST INSTALLÉ mais arrêté (poste serveur redémarré),
        ///  — alerte s'il n'est pas installé ou que sa relance échoue.
        /// On ne l'installe jamais automatiquement (privilèges élevés).
        /// </summary>
        private static async Task<(bool Ok, string? Avertissement, bool ADemarre)> VerifierAgentAsync()
        {
            try
            {
                // L'agent peut tourner en exécutable direct (poste non-administrateur) :
                // c'est joignable aussi, rien de bloquant.
                if (Process.GetProcessesByName("DalvoNo.Officine.Agent").Length > 0)
                    return (true, null, false);

                if (!await AgentServiceManager.IsInstalledAsync())
                {
                    return (false,
                        "Le service BrinoVangent n'est pas installé sur ce poste. "
                        + "Les alertes Telegram sont envoyées par l'agent : installez-le sur le poste serveur.",
                        false);
                }

                // If the service is installed but stopped, it is started here. Installing it is
                // left to the user.
                if (!await AgentServiceManager.IsRunningAsync())
                    return await DemarrerAgentAsync();
            }
            catch (Exception) { }
            return (true, null, false);
        }

        /// <summary>Démarre le service installé et attend qu'il tourne vraiment
        /// — délai bref, quelques secondes au plus.</summary>
        private static async Task<(bool Ok, string? Avertissement, bool ADemarre)> DemarrerAgentAsync()
        {
            try
            {
                await AgentServiceManager.StartAsync();
                DateTime echeance = DateTime.Now + DelaiDemarrageAgent;
                // The service is polled about once a second for at most 15 s after the start
                // request.
                while (DateTime.Now < echeance)
                {
                    if (await AgentServiceManager.IsRunningAsync())
                        return (true, null, true);
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
            }
            catch (Exception) { }
            return (false,
                "Le service d'envoi des alertes n'a pas pu démarrer sur le poste serveur. "
                + "Redémarrez ce poste, puis réessayez.",
                false);
        }

        /// <summary>
        /// Envoi d'un texte libre au chat du pharmacien, sous une règle facultative — utilisé par
        /// les listes de vigilance (caisse). Toutes les garanties de livraison de EnfilerAsync.
        /// </summary>
        public async Task EnvoyerTexteAsync(string texte, string? regle = null)
        {
            string? chatId = ParametresCache.Current?.TelegramChatIdPharmacien?.Trim();
            if (string.IsNullOrWhiteSpace(chatId) || string.IsNullOrWhiteSpace(texte))
                return;
            // Errors are swallowed so a failed send never interrupts the caller, for example at
            // the till.
            try { await EnfilerAsync(chatId, texte, estTest: false, regle: regle); }
            catch (Exception) { }
        }

        /// <summary>
        /// Envoi d'un relevé découpé en messages de ≤ 25 lignes (limites Telegram) — ex. liste de
        /// vigilance assurés à la caisse.
        /// </summary>
        public async Task EnvoyerLotAsync(string entete, IReadOnlyList<string> lignes, string? regle = null)
        {
            // Each chunk becomes its own outbox row, so each one gets its own signature.
            foreach (var message in Decouper(entete, lignes))
            {
                await EnvoyerTexteAsync(message, regle);
            }
        }

        /// <summary>
        /// Met des lignes en attente d'un récapitulatif horaire au lieu
        /// de partir immédiatement. L'agent les reprend au prochain créneau HH:00, les regroupe
        /// par type, les envoie et supprime les lignes. Best-effort comme les autres notifiers.
        /// </summary>
        public async Task EmpilerPourRecapitulatifAsync(string type, IReadOnlyList<string> lignes)
        {
            string? chatId = ParametresCache.Current?.TelegramChatIdPharmacien?.Trim();
            if (string.IsNullOrWhiteSpace(chatId) || string.IsNullOrWhiteSpace(type))
                return;
            // Blank lines are dropped. Each remaining line becomes one digest row for the agent to
            // group by type.
            var propres = lignes?.Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            if (propres == null || propres.Count == 0)
                return;
            try
            {
                await using var db = new AppDbContext();
                foreach (var l in propres)
                    db.NotificationTelegramDigest.Add(new NotificationTelegramDigestSet
                    {
                        Type = type,
                        ChatIdCible = chatId,
                        Ligne = l,
                    });
                // All lines are saved in a single SaveChanges. On error, nothing is queued and the
                // error is ignored.
                await db.SaveChangesAsync();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Découpe des lignes en messages envoyables (≤ 25 lignes / 3200 caractères, sous la
        /// limite Telegram). Chaque message garde l'en-tête, suivi de sa position (i/n)
        /// quand il y en a plusieurs.
        /// </summary>
        public static List<string> Decouper(string? entete, IReadOnlyList<string> lignes)
        {
            // Trailing whitespace is removed so the header is followed by exactly one newline.
            string horodotage = entete?.TrimEnd() ?? string.Empty;
            var chunks = new List<List<string>>();
            var courant = new List<string>();
            int longueurCourante = horodotage.Length;

            foreach (var ligne in lignes)
            {
                // Each line costs its length plus one for the newline that joins it. The header
                // length is counted too, but the "(i/n)" suffix and the signature added later by
                // EnfilerAsync are not, so the 3200 ceiling leaves room under Telegram's 4096.
                int ajout = ligne.Length + 1; // +1 pour le saut de ligne
                // A message is closed only if it already holds a line, so a single line longer
                // than 3200 characters still goes out alone and is never cut. Example: 30 short
                // lines give one message of 25 lines and one of 5.
                bool deborde = courant.Count > 0 &&
                               (courant.Count >= MaxLignesParMessage || longueurCourante + ajout > MaxCaracteresParMessage);
                if (deborde)
                {
                    chunks.Add(courant);
                    courant = new List<string>();
                    // Each new message starts again from the header length, because every message
                    // repeats the header.
                    longueurCourante = horodotage.Length;
                }
                courant.Add(ligne);
                longueurCourante += ajout;
            }
            // With no lines, no message is built and the result is an empty list.
            if (courant.Count > 0)
                chunks.Add(courant);

            var messages = new List<string>(chunks.Count);
            for (int i = 0; i < chunks.Count; i++)
            {
                // The position is added only when there are several messages. Example: two
                // messages get "(1/2)" and "(2/2)".
                string suffixe = chunks.Count > 1 ? $" ({i + 1}/{chunks.Count})" : string.Empty;
                string entete2 = horodotage + suffixe;
                // With no header and no suffix, the message is just the joined lines, with no
                // leading empty line.
                messages.Add(string.IsNullOrEmpty(entete2)
                    ? string.Join("\n", chunks[i])
                    : entete2 + "\n" + string.Join("\n", chunks[i]));
            }
            return messages;
        }

        /// <summary>
        /// Signature d'une notification : l'utilisateur connecté à DalvoNo — « Admin » en mode
        /// administrateur, son nom sinon — + le poste source. « non identifié » tant qu'aucun
        /// utilisateur n'est connecté.
        /// </summary>
        private string Signature()
        {
            string auteur;
            // An admin session always signs as "Admin", whatever the current user name is.
            if (_securite?.IsAdminSession == true)
                auteur = "Admin";
            else
            {
                string? nom = _securite?.CurrentUser?.Trim();
                auteur = !string.IsNullOrEmpty(nom) ? nom : "non identifié";
            }
            string? nomCaisse = PosteContext.Poste?.NomCaisse?.Trim();
            // Only a null till name falls back to the PC name. A blank till name goes on to the
            // machine name.
            if (nomCaisse == null)
                nomCaisse = PosteContext.Poste?.NomPC?.Trim();
            string poste = !string.IsNullOrWhiteSpace(nomCaisse)
                ? nomCaisse
                : Environment.MachineName;
            return $"👤 Par : {auteur} · 💻 Poste : {poste}";
        }

        /// <summary>
        /// Dépose le message dans la file d'envoi Telegram (outbox) et rend l'identifiant de la
        /// ligne créée. L'agent se charge ensuite de l'envoi.
        /// </summary>
        private async Task<int> EnfilerAsync(string chatId, string texte, bool estTest,
            DateTime? nePasEnvoyerAvant = null, string? regle = null, int? premierMorceauId = null)
        {
            await using var db = new AppDbContext();
            var ligne = new NotificationTelegramOutboxSet
            {
                ChatIdCible = chatId,
                Texte = texte?.TrimEnd() + Environment.NewLine + Signature(),
                EstTest = estTest,
                NePasEnvoyerAvant = nePasEnvoyerAvant,
                Regle = regle,
                PremierMorceauId = premierMorceauId,
            };
            db.NotificationTelegramOutbox.Add(ligne);
            await db.SaveChangesAsync();
            // The Id is filled in by SaveChangesAsync. SendTestAsync uses it to poll this row.
            return ligne.Id;
        }

        // Bouton « Tester » : placement manuel, le service tourne déjà à ce moment-là.
        // Démarrage à froid : délai allongé, le service vient d'être relancé.
        private static readonly TimeSpan DelaiTest = TimeSpan.FromSeconds(25);
        private static readonly TimeSpan DelaiTestApresDemarrage = TimeSpan.FromSeconds(50);
        private static readonly TimeSpan DelaiDemarrageAgent = TimeSpan.FromSeconds(15);

        /// <summary>Espacement imposé entre messages consécutifs d'un même relevé (5 s).
        /// Exposé pour étaler les envois du logiciel.</summary>
        public static readonly TimeSpan EspacementMorceaux = TimeSpan.FromSeconds(5);
    }
}
