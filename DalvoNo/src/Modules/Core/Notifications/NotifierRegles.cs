using Microsoft.EntityFrameworkCore;
using Prism.Ioc;
using DalvoNo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalvoNo.Modules.Core.Notifications
{
    /// <summary>
    /// Operationalise "les regles de notification entre les 2 postes". Chaque
    /// regle est un signal du metier — pas un journal — expedie au poste
    /// choisi sous forme de pop-up.
    /// </summary>
    /// <remarks>
    /// Chaque appel ouvre et ferme sa propre connexion. Cela evite qu'une regle
    /// partage une instance de <see cref="AppDbContext"/> avec celle de
    /// l'ecran appelant.
    ///
    /// Cette classe ne connait rien des ecrans du metier. Chaque module
    /// l'appelle depuis son ViewModel ; cette classe ne sait que declarer
    /// les alertes lot par lot, avec leur message.
    /// </remarks>
    public static class NotifierRegles
    {
        /// <summary>
        /// Any failure to resolve the service from the container gives null, so every public entry
        /// point quietly does nothing instead of throwing to the calling screen.
        /// </summary>
        private static NotificationsOfficineService? Service
        {
            get
            {
                try
                {
                    return ContainerLocator.Container?.Resolve<NotificationsOfficineService>();
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// A envoyer juste apres avoir enregistre une sortie. Il faut communiquer
        /// les lignes deja resolues par l'appelant (code-barres, prix, quantite et
        /// savoir si l'operateur a saisi a la main) : ce service ne connait pas la
        /// saisie, il connait les regles.
        ///
        /// Il ne touche jamais a la sortie, ni a son stock.
        /// </summary>
        public static Task PourVenteAsync(SortieBase? sortie, IEnumerable<LigneSortieSet>? lignesVendues)
            => PourVenteAsync(Service, sortie, lignesVendues);

        /// <summary>
        /// Variante a service explicite, pour les appelants qui disposent deja
        /// du service et n'ont pas a le resoudre par le conteneur. Le code des
        /// modules passe par la surcharge publique d'origine.
        /// </summary>
        public static async Task PourVenteAsync(NotificationsOfficineService? service, SortieBase? sortie, IEnumerable<LigneSortieSet>? lignesVendues)
        {
            try
            {
                // Nothing is sent without a sale or a service. The checks below open their own
                // connections, so they run only after this point.
                if (sortie is null || service is null) return;

                // The three rules are gated differently. The manual-entry alert depends only on
                // its rule being enabled. The movement alert goes out if its rule is enabled or if
                // at least one target exists. The threshold alert depends only on an active target
                // existing.
                bool manuelle = await service.EstActiveAsync(TypeRegleNotification.SortieSaisieManuelle);
                bool mouvement = await service.EstActiveAsync(TypeRegleNotification.MouvementProduit)
                    || await AuMoinsUneCibleAsync(TypeRegleNotification.MouvementProduit);
                bool seuil = await AuMoinsUneCibleAsync(TypeRegleNotification.StockSeuil);
                // This returns before any product lookup when no alert can be produced, which
                // saves the three queries in ResoudreLignesAsync.
                if (!manuelle && !mouvement && !seuil) return;

                // Null lines are dropped here, so an empty or all-null list ends the call without
                // touching the database.
                var lignes = lignesVendues?.Where(l => l is not null).ToList();
                if (lignes is null || lignes.Count == 0) return;

                // Lines whose entry line is no longer found are left out, so this can be empty
                // even when the input list is not.
                var resolues = await ResoudreLignesAsync(lignes);
                if (resolues.Count == 0) return;

                var alertesManuelles = new List<NotificationsOfficineService.ElementAlerte>();
                var alertesMouvement = new List<NotificationsOfficineService.ElementAlerte>();
                var alertesSeuil = new List<NotificationsOfficineService.ElementAlerte>();

                foreach (var ligne in resolues)
                {
                    // La notification "sortie saisie manuellement".
                    if (manuelle && ligne.SaisieManuelle)
                    {
                        // The key combines the sale and the line, so each sold line can be
                        // signalled at most once under this rule.
                        alertesManuelles.Add(new()
                        {
                            Ligne = $"• {ligne.NomProduit} — {ligne.Qte:N0}",
                            CleUnicite = $"vente-manuelle-{sortie.Id}-{ligne.LigneId}",
                            DonneesPush = new { SortieId = sortie.Id, ligne.ProduitId, ligne.NomProduit, ligne.Qte }
                        });
                    }

                    // La notification "MouvementProduit".
                    if (mouvement)
                    {
                        // CleCible carries the product id, which lets a target follow one product
                        // rather than every movement.
                        alertesMouvement.Add(new()
                        {
                            Ligne = $"• {ligne.NomProduit} — {ligne.Qte:N0} (stock restant : {ligne.StockRestant:N0})",
                            CleUnicite = $"mouvement-sortie-{sortie.Id}-{ligne.LigneId}",
                            DonneesPush = new { Type = "Sortie", SortieId = sortie.Id, ligne.ProduitId, ligne.NomProduit, ligne.Qte, ligne.StockRestant },
                            CleCible = ligne.ProduitId.ToString()
                        });
                    }

                    // La notification "StockSeuil".
                    if (seuil && ligne.SousSeuil)
                    {
                        // Stock at zero or below is marked as out of stock. Anything above zero
                        // that is still at or under the threshold gets the orange marker.
                        alertesSeuil.Add(new()
                        {
                            Ligne = $"{(ligne.StockRestant <= 0 ? "🔴 RUPTURE — " : "🟠 ")}{ligne.NomProduit} — stock : {ligne.StockRestant:N0} (seuil : {ligne.Seuil:N0})",
                            CleUnicite = $"stock-seuil-{ligne.ProduitId}-{DateTime.Today:yyyyMMdd}",
                            DonneesPush = new { ligne.ProduitId, ligne.NomProduit, ligne.StockRestant, ligne.Seuil },
                            CleCible = ligne.ProduitId.ToString()
                        });
                    }
                }

                // Local time is used, so the text shows the counter's clock. It is computed once
                // and shared by the two headings that use it.
                string reference = $"Vente n° {sortie.Id} — {DateTime.Now:dd/MM/yyyy HH:mm}";
                // The three batches are sent one after another, each under its own rule type. A
                // list can be empty when no line matched that rule.
                await service.DeclencherLotAsync(
                    TypeRegleNotification.SortieSaisieManuelle,
                    $"⚠️ Vente saisie à la main — {reference}\n" +
                        "Produit choisi par nom ou par prix, sans code-barres : le stock peut être faussé.",
                    alertesManuelles);
                await service.DeclencherLotAsync(
                    TypeRegleNotification.MouvementProduit,
                    $"📤 Sorties — {reference}",
                    alertesMouvement);
                await service.DeclencherLotAsync(
                    TypeRegleNotification.StockSeuil,
                    $"📉 Sous le seuil après la vente n° {sortie.Id} — {DateTime.Now:dd/MM/yyyy HH:mm}",
                    alertesSeuil);
            }
            catch (Exception)
            {
                // Une notification est un bonus : ne jamais faire echouer la
                // saisie pour la raison qu'elle n'a pas pu etre distribuee.
            }
        }

        /// <summary>
        /// A envoyer juste apres avoir enregistre une entree. Elle entre dans le
        /// meme contenu que la sortie, sous un titre different.
        /// </summary>
        /// <remarks>
        /// Acceptee sous la forme d'un tableau simple pour ne pas dependre de la
        /// classe de presentation <b>EntreeLigne</b>, qui vit cote
        /// <c>Modules/Approvisionnement/Entrees</c>.
        /// </remarks>
        public static async Task PourEntreeAsync(params LigneEntreeSet?[]? lignes)
        {
            try
            {
                var service = Service;
                // The service is resolved only once per call, and an empty parameter array ends
                // the call immediately.
                if (service is null || lignes is null || lignes.Length == 0) return;

                // Entries use only the target check, unlike sales, which also accept an enabled
                // movement rule.
                if (!await AuMoinsUneCibleAsync(TypeRegleNotification.MouvementProduit)) return;

                var alertes = new List<NotificationsOfficineService.ElementAlerte>();

                // One context serves every line, but each line still costs one product-name query.
                await using var db = new AppDbContext();
                // Null entries are filtered out here, which is why the non-null assertions below
                // hold.
                foreach (var l in lignes.Where(x => x is not null))
                {
                    var libelle = await db.Set<ProduitSet>().AsNoTracking()
                        .Where(p => p.Id == l!.ProduitId).Select(p => p.NomCommercial).FirstOrDefaultAsync();
                    alertes.Add(new()
                    {
                        Ligne = $"• {libelle ?? "(produit inconnu)"} — {l!.Qte:N0}",
                        CleUnicite = $"mouvement-entree-{l.Id}",
                        DonneesPush = new { Type = "Entree", EntreeId = l.Id, l.ProduitId, NomProduit = libelle, l.Qte },
                        CleCible = l.ProduitId.ToString()
                    });
                }

                await service.DeclencherLotAsync(
                    TypeRegleNotification.MouvementProduit,
                    $"📥 Entrées — {DateTime.Now:dd/MM/yyyy HH:mm}",
                    alertes);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A envoyer juste apres avoir enregistre une operation de caisse, qu'elle soit
        /// une entree ou une sortie. C'est <b>ce</b> module qui connait le motif, le montant, le
        /// client, l'employe et le poste — pas le service de notification. La regle utilisee
        /// est <see cref="TypeRegleNotification.OperationCaisse"/>, filtree par motif.
        /// </summary>
        public static Task PourOperationCaisseAsync(OperationCaisseSet? operation)
            => PourOperationCaisseAsync(Service, operation);

        /// <summary>
        /// Resout le libelle du motif a partir de sa description (<c>[Display]</c>)
        /// plutot que de la valeur de l'enum elle-meme ; a defaut, le nom de la valeur.
        /// </summary>
        private static string LibelleMotif(MotifOperationCaisse motif)
        {
            // The label comes from the Display attribute of the enum field. A value with no
            // matching field, such as an undefined number, gets null here.
            string? libelle = motif.GetType().GetField(motif.ToString())?
                .GetCustomAttributes(typeof(System.ComponentModel.DataAnnotations.DisplayAttribute), false)
                .Cast<System.ComponentModel.DataAnnotations.DisplayAttribute>().FirstOrDefault()?.Name;
            // Without a Display name, the enum member name is used.
            return (libelle ?? motif.ToString()).Trim();
        }

        /// <summary>
        /// Variante a service explicite, pour les appelants qui disposent deja du
        /// service et n'ont pas a le resoudre par le conteneur.
        /// </summary>
        public static async Task PourOperationCaisseAsync(NotificationsOfficineService? service, OperationCaisseSet? operation)
        {
            try
            {
                if (operation is null || service is null) return;

                var motif = operation.MotifOperationCaisse;
                // The member name, not the label, filters the rule and is sent as the target key.
                // Renaming an enum member therefore changes which setting applies.
                var cleMotif = motif.ToString();
                // This returns before any database access when the rule is off for this reason.
                if (!await service.EstActiveAsync(TypeRegleNotification.OperationCaisse, cleMotif)) return;

                string libelleMotif = LibelleMotif(motif);
                string sens = operation.TypeOperationCaisse == TypeOperationCaisse.Entree ? "⬆️ Entrée" : "⬇️ Sortie";

                string? client = null, employe = null, poste = null;
                using (var db = new AppDbContext())
                {
                    // The client is looked up only when the operation references one. The name is
                    // trimmed, so a missing first name leaves no trailing space.
                    if (operation.ClientSetId is int clientId)
                        client = await db.Clients.AsNoTracking().Where(c => c.Id == clientId).Select(c => (c.Nom + " " + c.Prenom).Trim()).FirstOrDefaultAsync();

                    // A session with no linked post yields null, and the post part of the message
                    // is then left out.
                    poste = await db.Set<SessionSet>().AsNoTracking()
                        .Where(s => s.Id == operation.SessionSetId && s.PosteSet != null)
                        .Select(s => s.PosteSet!.NomCaisse)
                        .FirstOrDefaultAsync();

                    if (operation.EmployeSetId is int employeId)
                        employe = await db.Set<EmployeSet>().AsNoTracking().Where(e => e.Id == employeId).Select(e => (e.Nom + " " + e.Prenom).Trim()).FirstOrDefaultAsync();
                }

                // Amounts use two decimals and the DA suffix. The card-terminal share appears only
                // when it is greater than zero.
                string message = $"💵 {libelleMotif} — {operation.Montant:N2} DA\n" +
                                 $"{sens} de caisse" + (operation.MontantTPE > 0 ? $" (dont TPE : {operation.MontantTPE:N2} DA)" : "") + "\n" +
                                 (string.IsNullOrWhiteSpace(client) ? "" : $"Client : {client}\n") +
                                 $"Employé : {employe ?? "Admin"}" + (string.IsNullOrWhiteSpace(poste) ? "" : $" — Poste : {poste}") + "\n" +
                                 (string.IsNullOrWhiteSpace(operation.Observation) ? "" : $"Observation : {operation.Observation}\n") +
                                 $"Le {DateTime.Now:dd/MM/yyyy HH:mm}";

                // One key per cash operation, so the same operation can be sent at most once.
                await service.DeclencherAsync(
                    TypeRegleNotification.OperationCaisse,
                    message,
                    $"operation-caisse-{operation.Id}",
                    new { operation.Id, Motif = cleMotif, MotifLibelle = libelleMotif, Sens = operation.TypeOperationCaisse.ToString(), operation.Montant, operation.MontantTPE, Client = client, Employe = employe ?? "Admin", Poste = poste, operation.Observation },
                    cleMotif);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A envoyer juste apres avoir enregistre une entree. Une marge negative
        /// signifie que l'officine a paye plus cher que ce qu'elle facture : les
        /// lignes en anomalie sont signalees par Telegram.
        /// </summary>
        /// <remarks>Meme raison que PourEntreeAsync : le module qui connait ses
        /// lignes, c'est <c>Modules/Approvisionnement/Entrees</c>, pas ce service —
        /// on lui laisse juste fournir le lot d'identifiants a verifier sur place.</remarks>
        public static Task PourMargesEntreeAsync(IEnumerable<int>? ligneEntreeIds)
            => PourMargesEntreeAsync(Service, ligneEntreeIds);

        /// <summary>
        /// Variante a service explicite — meme raison que
        /// <see cref="PourVenteAsync(NotificationsOfficineService?, SortieBase?, IEnumerable{LigneSortieSet}?)"/>.
        /// </summary>
        public static async Task PourMargesEntreeAsync(NotificationsOfficineService? service, IEnumerable<int>? ligneEntreeIds)
        {
            try
            {
                // Zero and negative ids are dropped and duplicates removed before anything else.
                // For example, [3, 3, 0, 5] becomes [3, 5].
                var ids = ligneEntreeIds?.Where(i => i > 0).Distinct().ToList();
                if (service is null || ids is null || ids.Count == 0) return;

                await using var db = new AppDbContext();
                // The negative-margin settings live in a single row with id 1. If that row is
                // missing, disabled, or not set for Telegram, nothing is sent.
                var alerte = await db.AlertesMargeEntree.AsNoTracking().FirstOrDefaultAsync(a => a.Id == 1);
                if (alerte is null || !alerte.Actif || !alerte.ParTelegram) return;

                // The repository receives a factory, so it can open its own contexts apart from
                // this one.
                var depot = new Modules.Produits.Marges.MargesRepository(() => new AppDbContext());
                var lignes = await depot.ChargerLignesAsync(le => ids.Contains(le.Id));
                // Evaluation fills in the anomaly flag and status that are filtered on next.
                await depot.EvaluerAsync(lignes);

                // Sorting is by status descending, then by product, so within a status the lines
                // are alphabetical.
                var anomalies = lignes
                    .Where(l => l.EstAnomalie)
                    .OrderByDescending(l => l.Statut)     // par statut d'abord (casse d'ordre alpha)
                    .ThenBy(l => l.Produit)
                    .ToList();
                if (anomalies.Count == 0) return;

                var alertes = anomalies.Select(l => new NotificationsOfficineService.ElementAlerte
                {
                    Ligne = Modules.Produits.Marges.MessageMargeEntree.Ligne(l),
                    CleUnicite = Modules.Produits.Marges.MessageMargeEntree.CleUnicite(l)
                }).ToList();

                // These alerts go through the Telegram path only, not the pop-up batch used by the
                // other rules.
                await service.DeclencherLotTelegramAsync(
                    Modules.Produits.Marges.MessageMargeEntree.Entete(anomalies),
                    alertes);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A flattened copy of a sold line, with product data already resolved, so the alert loop
        /// needs no further queries.
        /// </summary>
        private sealed class InfoLigne
        {
            public int LigneId;
            public Guid ProduitId;
            public string NomProduit = null!;
            public decimal Qte;
            public bool SaisieManuelle;
            public decimal StockRestant;
            public decimal Seuil;
            public bool SousSeuil;
        }

        private static async Task<List<InfoLigne>> ResoudreLignesAsync(List<LigneSortieSet> lignes)
        {
            var resultat = new List<InfoLigne>();

            await using var db = new AppDbContext();

            // Le seuil personnalise de la regle prime sur le point de
            // reapprovisionnement de chaque produit.
            var seuilIndividuel = await db.NotificationRegles.AsNoTracking()
                .Where(r => r.Type == TypeRegleNotification.StockSeuil)
                .Select(r => r.SeuilPersonnalise)
                .FirstOrDefaultAsync();

            // Sold lines point to entry lines, which carry the product, so the product is reached
            // through this map.
            var ligneEntreeIds = lignes.Select(l => l.LigneEntreesId).Distinct().ToList();
            var ligneEntrees = await db.Set<LigneEntreeSet>().AsNoTracking()
                .Where(le => ligneEntreeIds.Contains(le.Id))
                .Select(le => new { le.Id, le.ProduitId })
                .ToDictionaryAsync(x => x.Id, x => x.ProduitId);

            var produitIds = ligneEntrees.Values.Distinct().ToList();
            var produits = await db.Set<ProduitSet>().AsNoTracking()
                .Where(p => produitIds.Contains(p.Id))
                .Select(p => new { p.Id, p.NomCommercial, p.QteStock })
                .ToDictionaryAsync(p => p.Id);

            var stats = await db.Set<ProduitStats>().AsNoTracking()
                .Where(s => produitIds.Contains(s.ProduitId))
                .Select(s => new { s.ProduitId, s.PointDeReapprovisionnement })
                .ToDictionaryAsync(s => s.ProduitId, s => s.PointDeReapprovisionnement);

            foreach (var ligne in lignes)
            {
                // A sold line whose entry line is not found is skipped, not reported.
                if (!ligneEntrees.TryGetValue(ligne.LigneEntreesId, out var produitId)) continue;

                produits.TryGetValue(produitId, out var donneeProduit);
                // An unknown product counts as zero stock. With a threshold of zero or more, it is
                // therefore flagged as below the threshold.
                var stockRestant = donneeProduit?.QteStock ?? 0;
                // When there is no custom threshold and no stats row, the threshold is 0, so only
                // stock at or below zero is flagged.
                var seuil = seuilIndividuel ?? (stats.TryGetValue(produitId, out var pr) ? pr : 0);

                resultat.Add(new InfoLigne
                {
                    LigneId = ligne.Id,
                    ProduitId = produitId,
                    NomProduit = donneeProduit?.NomCommercial ?? "(produit inconnu)",
                    Qte = ligne.Qte,
                    SaisieManuelle = ligne.SaisieManuelle,
                    StockRestant = stockRestant,
                    Seuil = seuil,
                    SousSeuil = stockRestant <= seuil
                });
            }

            return resultat;
        }

        private static async Task<bool> AuMoinsUneCibleAsync(TypeRegleNotification type)
        {
            await using var db = new AppDbContext();
            // A rule of type None matches every rule type. Only targets of active rules count.
            return await db.NotificationRegleCibles.AsNoTracking().AnyAsync(c =>
                c.NotificationRegleSet.Actif && (c.NotificationRegleSet.Type == type || c.NotificationRegleSet.Type == TypeRegleNotification.None));
        }
    }
}
