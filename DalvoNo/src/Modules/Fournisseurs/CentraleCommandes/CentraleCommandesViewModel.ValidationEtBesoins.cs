/*
 * Turns the quantities entered in the order list into draft supplier orders, and drives the
 * Besoins panel of instance shortages and client orders. ValiderCommandeAsync keeps the ordered,
 * available lines and checks that every quota line has its granted quantity entered. It groups the
 * lines into one bon per target and writes them all in a single repository call. It then marks the
 * instance shortages the order covers and, on the UI thread, trims the shared Lignes collection.
 * LoadBesoinsAsync repaints the panel only when a content signature changes, and the toggle and
 * status methods update the repository first and then the bound collections. Dispose detaches the
 * line handlers and cancels the pending background loads.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes
{
    public partial class CentraleCommandesViewModel : BindableBase, INavigationAware, IDisposable
    {
        /// <summary>
        /// Checks run in order: plan rights, then the re-entry flag, then line filtering and the
        /// quota check, then an optional warning dialog. Only after all of them are the bons built,
        /// written, reported and removed from the list.
        /// </summary>
        private async Task ValiderCommandeAsync()
        {
            if (!FormuleOfficine.CentraleActionsPermises())
            {
                MessageBox.Show(
                    "Votre formule inclut la Centrale des commandes en découverte (consultation seule).\n" +
                    "Passez à une formule supérieure pour valider et suivre vos commandes.",
                    "Centrale des commandes", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The flag is raised only after the dialogs, so it guards the write and follow-up
            // phase, which spans several awaits.
            if (_validationEnCours)
                return;
            // A target supplier is used only in call mode with a supplier selected; otherwise
            // Guid.Empty, which at the summary step makes every bon use its own links.
            var appel = IsModeAppel ? _selectedFournisseurId ?? Guid.Empty : Guid.Empty;
            // Lines with zero or negative quantity are ignored entirely; lines announced out of
            // stock are held back as blocked, and the rest are candidates.
            var lignes = Lignes.Where(l => l.QteCommandee > 0).ToList();
            var bloquees = lignes.Where(l => l.Disponibilite == DisponibiliteFournisseur.NON_DISPONIBLE).ToList();
            var candidates = lignes.Except(bloquees).ToList();
            // Lines with a quantity, all of them blocked, mean no target supplier has stock yet,
            // hence the hint to pick a supplier rather than "nothing to order".
            if (candidates.Count == 0)
            {
                MessageBox.Show(Lignes.Any(l => l.QteCommandee > 0)
                        ? "Choisissez le grossiste dans « Commander au nom de » pour valider."
                        : "Aucune ligne à commander.",
                    "Centrale des commandes", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var culture = CultureInfo.CurrentCulture;
            // Quantité ACCORDÉE obligatoire pour une ligne sous quota.
            var enAttenteQuota = candidates
                .Where(l => l.Disponibilite == DisponibiliteFournisseur.DISPONIBLE_QUOTA && !l.QteSaisie).ToList();
            // Validation stops until each quota line has its granted quantity typed in, so no bon
            // carries the suggested quantity by mistake.
            if (enAttenteQuota.Count > 0)
            {
                MessageBox.Show(
                    "Tapez d'abord la quantité ACCORDÉE dans « À commander » pour :\n" +
                    string.Join("\n", enAttenteQuota.Select(l => "• " + l.NomProduit)) +
                    "\n\n(ou « Dispo » si le grossiste n'a finalement pas de quota).",
                    "Centrale des commandes — quota", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // One bon is created per CibleDe key, and that key becomes the bon's supplier id.
            var groupes = candidates.GroupBy(CibleDe).ToList();
            // The warning dialog defaults to No, so only an explicit Yes goes on to create the
            // bons.
            var avertissements = PointsAVerifier(candidates);
            if (avertissements.Count > 0)
            {
                var reply = MessageBox.Show(
                    "Avant de créer " + (groupes.Count == 1 ? "le bon" : $"les {groupes.Count} bons") +
                    ", à vérifier :\n\n" + string.Join("\n\n", avertissements) + "\n\nValider quand même ?",
                    "Centrale des commandes — à vérifier", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (reply != MessageBoxResult.Yes)
                    return;
            }
            _validationEnCours = true;
            // The command is told to re-query CanExecute now that the flag is set, and again in
            // the finally block once it is cleared.
            ValiderCommand.RaiseCanExecuteChanged();
            // The finally block clears the flag on every exit, including the early return after a
            // failed write.
            try
            {
            var commandes = new List<CommandeSet>();
            foreach (var groupe in groupes)
            {
                var lignesGroupe = groupe.ToList();
                var aCommander = lignesGroupe.Where(l => l.Disponibilite != DisponibiliteFournisseur.NON_DISPONIBLE).ToList();
                // Totals count only the group's available lines; the amount is rounded to two
                // decimals, e.g. 12.346 + 7.1 = 19.446 gives 19.45.
                var commande = new CommandeSet
                {
                    Id = Guid.NewGuid(),
                    FournisseurId = groupe.Key,
                    Date = DateTime.Now,
                    Statut = CommandeStatut.Brouillon,
                    Observation = string.Empty,
                    TotalLignes = aCommander.Count,
                    TotalQte = aCommander.Sum(l => l.QteCommandee),
                    TotalMontant = Math.Round(aCommander.Sum(l => l.MontantLigne), 2)
                };
                // Every line of the group is copied into the bon, with its prices, bonus and
                // expiry, even though the totals above exclude unavailable lines.
                foreach (var l in lignesGroupe)
                {
                    commande.Lignes.Add(new LigneCommandeSet
                    {
                        Id = Guid.NewGuid(), CommandeId = commande.Id, ProduitId = l.ProduitId,
                        QteSuggere = l.QteSuggere, QteCommandee = l.QteCommandee,
                        PrixAchat = l.PrixAchat, PrixTarif = l.PrixTarif, PrixEstime = l.PrixEstime,
                        Disponibilite = l.Disponibilite, TypeBonus = l.TypeBonus,
                        ValeurBonus = l.ValeurBonus, RemiseSupplementaire = l.RemiseSupplementaire,
                        FacteurRemisePiece = l.FacteurRemisePiece, Expiration = l.Expiration,
                    });
                }
                commandes.Add(commande);
            }

            // Écriture des bons en premier : si elle échoue, rien n'a été créé et la liste
            // est conservée pour un nouvel essai.
            try { await _repository.CreateCommandesAsync(commandes); }
            catch (Exception ex)
            {
                // The message is shown through the dispatcher because this code follows an await.
                // Returning here leaves Lignes untouched, and the finally block still resets the
                // flag.
                Application.Current.Dispatcher.Invoke(() =>
                    MessageBox.Show(
                        "Les bons n'ont pas pu être enregistrés — rien n'a été créé, votre liste est conservée.\n\n" + ex.Message,
                        "Centrale des commandes", MessageBoxButton.OK, MessageBoxImage.Error));
                return;
            }

            // Builds one summary line per bon. The supplier name comes from Fournisseurs and is
            // empty when not found, and a suffix appears when a line's method is "auto". A bon for
            // a supplier other than the called one gets its links from PortalSender instead of
            // BonLiens.
            var numeros = string.Join("\n", commandes.Select(c =>
            {
                var grossiste = Fournisseurs.FirstOrDefault(f => f.Id == c.FournisseurId)?.Value;
                var depuis = c.Lignes.Any(l => l.Methode == "auto")
                    ? " (quota épuisé — commandé auprès du moins cher)" : "";
                var liens = appel == Guid.Empty || c.FournisseurId == appel
                    ? BonLiens(c) : PortalSender.BonLiens(c, grossiste);
                return $"• {c.LibelleDocument} — {grossiste}{depuis}{liens}";
            }));
            // A quota line counts as partial when ordered plus expected free units fall short of
            // the need, e.g. suggested 10, ordered 6, free units 1: 7 < 10 leaves a remainder of
            // 3.
            var ruptures = candidates.Where(l => l.Disponibilite == DisponibiliteFournisseur.NON_DISPONIBLE).ToList();
            var quotas = candidates.Where(l => l.Disponibilite == DisponibiliteFournisseur.DISPONIBLE_QUOTA
                                               && l.QteCommandee + l.UgAttendues < l.QteSuggere).ToList();
            var message = (commandes.Count == 1 ? "Bon de commande créé :\n" : $"{commandes.Count} bons de commande créés :\n") + numeros;
            if (ruptures.Count > 0)
                message += $"\n\n{ruptures.Count} ligne(s) en rupture restent dans la liste, marquées « Rupture annoncée » — à commander chez un autre grossiste.";
            if (quotas.Count > 0)
                message += $"\n{quotas.Count} ligne(s) sous quota : le reliquat reste dans la liste, à commander ailleurs.";
            // The blocked-line advice differs depending on whether only one supplier is in use.
            if (bloquees.Count > 0)
                message += _unSeulGrossiste
                    ? $"\n{bloquees.Count} ligne(s) non envoyée(s) : votre grossiste les avait annoncées en rupture — attendre, ou « Commander chez » un autre au volet du produit."
                    : $"\n{bloquees.Count} ligne(s) non envoyée(s) : leur grossiste les avait annoncées en rupture — « Répartir au moins cher » ou « Commander chez lui ».";

            // Instance marking: done after the order write, only for products whose instances are
            // covered by the ordered quantity; a failed marking is reported.
            var nonCouvertes = new List<string>();
            // A product waited on by instances is marked as ordered only when the order covers
            // them. For example, with 5 instances, 4 ordered plus 1 free unit marks it, while 3
            // plus 1 lists it as not covered. Each failed marking is reported under its own error
            // key and the loop goes on.
            foreach (var l in candidates.Except(ruptures))
            {
                if (l.QteInstances <= 0) continue; // not instance-driven
                if (l.QteCommandee + l.UgAttendues >= l.QteInstances)
                {
                    try { await _repository.MarquerManquantsCommandesAsync(l.ProduitId, true); }
                    catch (Exception ex)
                    {
                        SignalerErreur("instances:" + l.ProduitId,
                            $"⚠ Instances de {l.NomProduit} non marquées « commandées » ({ex.Message}) : le produit reste au volet Besoins — ne pas le recommander.");
                    }
                }
                else nonCouvertes.Add(l.NomProduit);
            }
            // The count covers every uncovered product, but at most three names are listed.
            if (nonCouvertes.Count > 0)
                message += $"\n{nonCouvertes.Count} produit(s) attendu(s) par des instances ne sont pas couverts par la "
                    + $"quantité commandée ({string.Join(", ", nonCouvertes.Take(3))}) : ils restent dans « Manquants des instances ».";
            message += "\n\nLes bons sont enregistrés en brouillon dans le Journal des commandes " +
                       "(impression, envoi, réception).\n\nOuvrir le Journal des commandes maintenant ?";

            // Dispatcher again, since this code follows awaits. The sent lines leave the list; a
            // quota line stays with its remainder as its quantity and its need, set without
            // announcing it as a new quota, so a second send does not count the sent part again.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Handlers are detached before removal, so the removed lines no longer reach
                // OnLignePropertyChanged. Blocked lines were never candidates, so they stay in the
                // list.
                foreach (var l in candidates.Except(quotas))
                {
                    l.PropertyChanged -= OnLignePropertyChanged;
                    Lignes.Remove(l);
                }
                _applicationConditions = true;
                // The right side is computed from the old values before either assignment. For
                // example, 10 - 6 - 1 = 3 sets both the need and the ordered quantity to 3.
                foreach (var l in quotas) l.QteSuggere = l.QteCommandee = l.QteSuggere - l.QteCommandee - l.UgAttendues;
                _applicationConditions = false;
                // The call-mode view and totals are rebuilt from the trimmed list before the
                // report asks whether to open the order journal.
                ReconstruireLignesAppel();
                RecomputeTotals();
                if (MessageBox.Show(message, "Centrale des commandes", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    PrincipalViewModel.RegionManager?.RequestNavigate("TabRegion", nameof(CommandesJournalView));
            });
            }
            finally
            {
                // The flag is cleared off the UI thread, but the CanExecute refresh is raised on
                // it.
                _validationEnCours = false;
                Application.Current.Dispatcher.Invoke(() => ValiderCommand.RaiseCanExecuteChanged());
            }
        }

        /// <summary>
        /// Leaves the lines in place, so the collection stays usable after handlers are gone.
        /// </summary>
        private void DetachLines()
        {
            // Detach handlers without clearing the collection.
            foreach (var l in Lignes)
                l.PropertyChanged -= OnLignePropertyChanged;
        }

        /// <summary>
        /// Each token source is cancelled, disposed, then nulled, so a second Dispose call finds
        /// nulls and does nothing more.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            DetachLines();
            _historiqueCts?.Cancel();
            _historiqueCts?.Dispose();
            _historiqueCts = null;
            _saisonCts?.Cancel();
            _saisonCts?.Dispose();
            _saisonCts = null;
            _hydratationCts?.Cancel();
            _hydratationCts?.Dispose();
            _hydratationCts = null;
            _prixCts?.Cancel();
            _prixCts?.Dispose();
            _prixCts = null;
        }

        public DelegateCommand RafraichirBesoinsCommand { get; }
        public DelegateCommand BasculerDetailsCommand { get; }
        public DelegateCommand<BesoinManquantEntry> OuvrirInstanceCommand { get; }
        public DelegateCommand<AchatFournisseurHistoEntry> OuvrirEntreeAchatCommand { get; }

        /// <summary>Depuis l'historique d'achats : ouvre l'entrée fournisseur telle que saisie.</summary>
        private static void OuvrirEntreeAchat(AchatFournisseurHistoEntry? achat)
        {
            // A missing entry or a non-positive id opens nothing; otherwise the entry id is passed
            // as the "Id" navigation parameter.
            if (achat == null || achat.EntreeId <= 0) return;
            var parameters = new NavigationParameters { { "Id", achat.EntreeId } };
            Application.Current.Dispatcher.Invoke(() =>
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion",
                    "EntreeFournisseurView", parameters));
        }

        /// <summary>
        /// An entry without a first instance maps to 0, which OuvrirInstanceId ignores.
        /// </summary>
        private static void OuvrirInstance(BesoinManquantEntry? besoin)
            => OuvrirInstanceId(besoin?.PremiereInstanceId ?? 0);

        public DelegateCommand<InstanceManquanteEntry> OuvrirInstanceDeLaListeCommand { get; }

        private static void OuvrirInstanceId(int instanceId)
        {
            // Ids of zero or below are not navigable.
            if (instanceId <= 0)
                return;
            var parameters = new NavigationParameters { { "Id", instanceId } };
            Application.Current.Dispatcher.Invoke(() =>
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "InstancesView", parameters));
        }

        public DelegateCommand<BesoinManquantEntry> AjouterBesoinCommand { get; }
        public DelegateCommand<BesoinManquantEntry> BasculerBesoinCommandeCommand { get; }
        public DelegateCommand<CommandeClientEntry> AjouterCommandeClientAuBonCommand { get; }
        public DelegateCommand<CommandeClientEntry> MarquerCommandeCommand { get; }
        public DelegateCommand<CommandeClientEntry> MarquerLivreCommand { get; }
        public DelegateCommand<CommandeClientEntry> AnnulerCommandeClientCommand { get; }

        /// <summary>
        /// Reads the shortages, which depend on the ManquantsCommandes mode, and then the open
        /// client orders. When the signature matches the last one applied, the panel is left as it
        /// is.
        /// </summary>
        private async Task LoadBesoinsAsync()
        {
            try
            {
                var manquants = await _repository.GetManquantsInstancesAsync(ManquantsCommandes);
                var clients = await _repository.GetCommandesClientsAsync(true);
                var signature = SignatureBesoins(ManquantsCommandes, manquants, clients);
                // The panel's error is cleared on every successful read, even when the content has
                // not changed.
                SignalerErreur("besoins", null);
                if (signature == _signatureBesoins)
                    return; // Unchanged content: no repaint.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The signature is stored on the UI thread together with the collection
                    // refill, so it always describes what is shown.
                    _signatureBesoins = signature;
                    ManquantsInstances.Clear();
                    foreach (var m in manquants) ManquantsInstances.Add(m);
                    CommandesClients.Clear();
                    foreach (var c in clients) CommandesClients.Add(c);
                });
            }
            catch (Exception ex)
            {
                // On failure both collections keep their previous content and a retry hint is
                // shown.
                SignalerErreur("besoins", "⚠ Volet Besoins non relu (" + ex.Message + ") : il peut être en retard — « ⟳ » pour réessayer.");
            }
        }

        /// <summary>Signature du contenu visible du volet Besoins.</summary>
        internal static string SignatureBesoins(
            bool commandes, IEnumerable<BesoinManquantEntry> manquants, IEnumerable<CommandeClientEntry> clients)
            => (commandes ? "C|" : "A|")
               + string.Join(";", manquants.Select(m =>
                   $"{m.ProduitId}:{m.QteManquante}:{m.NombreInstances}:{m.EstArrive}:{m.EstCommande}:{m.CommandeSansSuite}:{m.QteSuggere}"))
               + "|"
               + string.Join(";", clients.Select(c => $"{c.Id}:{c.Qte}"));

        /// <summary>
        /// Toggles the ordered flag of a shortage. Confirmation is asked only when marking it, and
        /// only if no list line covers the missing quantity. For example, 5 missing against 3
        /// ordered plus 1 free unit asks. If no confirmation delegate is set, the marking proceeds.
        /// </summary>
        private async Task BasculerBesoinCommandeAsync(BesoinManquantEntry? b)
        {
            if (b == null)
                return;
            if (!FormuleOfficine.CentraleActionsPermises())
            {
                MessageBox.Show(
                    "Votre formule inclut la Centrale des commandes en découverte (consultation seule).\n" +
                    "Passez à une formule supérieure pour valider et suivre vos commandes.",
                    "Centrale des commandes", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Marquage sans quantité suffisante dans un bon : confirmation demandée.
            if (!b.EstCommande && !Lignes.Any(l => l.ProduitId == b.ProduitId
                && l.QteCommandee + l.UgAttendues >= b.QteManquante)
                && ConfirmerCommandeSansBon?.Invoke(b) == false)
                return;
            // The toggled value is written first. If this throws, the entry stays shown and the
            // signature is kept.
            await _repository.MarquerManquantsCommandesAsync(b.ProduitId, !b.EstCommande);
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The entry leaves the panel right away, and the cleared signature makes the next
                // load repaint whatever it reads.
                ManquantsInstances.Remove(b);
                _signatureBesoins = null; // The next load must not suppress the real change.
            });
        }

        /// <summary>
        /// An existing line is raised to the missing quantity but never lowered: 2 becomes 5 for 5
        /// missing, while 8 stays 8. A new line uses the suggested quantity when it is positive,
        /// otherwise the missing one.
        /// </summary>
        private void AddManquantToOrder(BesoinManquantEntry? b)
        {
            if (b == null)
                return;
            var existing = Lignes.FirstOrDefault(l => l.ProduitId == b.ProduitId);
            if (existing != null)
            {
                if (existing.QteCommandee < b.QteManquante)
                    existing.QteCommandee = b.QteManquante;
                SelectedLigne = existing;
            }
            else
            {
                var qte = b.QteSuggere > 0 ? b.QteSuggere : b.QteManquante;
                AddProduitToOrderAsync(b.ProduitId, b.NomProduit, qte);
            }
        }

        /// <summary>
        /// Adds the client's requested quantity as its own addition, which adds to any existing
        /// line for the product.
        /// </summary>
        private void AddClientOrderToOrder(CommandeClientEntry? c)
        {
            if (c == null)
                return;
            AddProduitToOrderAsync(c.ProduitId, c.NomProduit, c.Qte);
        }

        /// <summary>
        /// Quantities of zero or below become 1. The existing-line lookup runs on the UI thread
        /// after the supplier read, so it sees the current list, and a match has the quantity added
        /// to it.
        /// </summary>
        private async Task AddProduitToOrderAsync(Guid produitId, string nomProduit, decimal qte)
        {
            var info = await _repository.GetProduitSupplierInfoAsync(produitId);
            if (qte <= 0) qte = 1;
            Application.Current.Dispatcher.Invoke(() =>
            {
                var existing = Lignes.FirstOrDefault(l => l.ProduitId == produitId);
                if (existing != null)
                {
                    existing.QteCommandee += qte;
                }
                else
                {
                    // A new line takes the supplier's price as both purchase and last price, and
                    // its coverage target comes from a default CentraleOptions.
                    var ligne = new LigneCommandeSet
                    {
                        ProduitId = produitId,
                        NomProduit = nomProduit,
                        QteSuggere = qte,
                        QteCommandee = qte,
                        PrixAchat = info.PrixAchat,
                        PrixDernierAchat = info.PrixAchat,
                        CouvertureViseeJours = new CentraleOptions().CouvertureViseeJours,
                        FournisseurId = info.FournisseurId,
                        NomFournisseur = info.NomFournisseur,
                        Disponibilite = DisponibiliteFournisseur.DISPONIBLE
                    };
                    // The handler is attached before the line joins the list, and the supplier
                    // conditions are applied afterwards.
                    ligne.PropertyChanged += OnLignePropertyChanged;
                    Lignes.Add(ligne);
                    // Conditions du fournisseur rattachées.
                    AppliquerConditionsFournisseurAsync(new[] { ligne });
                }
                RecomputeTotals();
            });
        }

        /// <summary>Changement de statut d'une commande passée.
        /// Livré et Annulé sortent de la liste (l'annulation demande confirmation) ;
        /// Commandé reste affiché (il ne sort que sur Livré/Annulé).</summary>
        private async Task SetClientStatutAsync(CommandeClientEntry? c, StatutCommandeClient statut)
        {
            // Cancelling asks for confirmation, defaulting to No, before the plan check. Delivered
            // and cancelled orders leave the list, while any other status is updated in place.
            if (c == null)
                return;
            if (statut == StatutCommandeClient.Annule
                && MessageBox.Show(
                       $"Annuler la demande de {c.Client} ({c.NomProduit}) ?\n" +
                       "Elle quittera la liste.",
                       "Centrale des commandes", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            if (!FormuleOfficine.CentraleActionsPermises())
            {
                MessageBox.Show(
                    "Votre formule inclut la Centrale des commandes en découverte (consultation seule).\n" +
                    "Passez à une formule supérieure pour valider et suivre vos commandes.",
                    "Centrale des commandes", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // If the status write throws, the list is left unchanged.
            await _repository.SetCommandeClientStatutAsync(c.Id, statut);
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (statut == StatutCommandeClient.Livre || statut == StatutCommandeClient.Annule)
                    CommandesClients.Remove(c);
                else
                    c.Statut = statut; // « Commandé » : reste listé
            });
        }

        /// <summary>
        /// Navigation is queued on the dispatcher, and the returned task completes once that queued
        /// call has run.
        /// </summary>
        private static Task AppCommandAction()
        {
            return Application.Current.Dispatcher.InvokeAsync(() =>
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(CentraleCommandesView))).Task;
        }

        /// <summary>
        /// Returning true lets the region reuse this same instance on every navigation here.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        /// <summary>
        /// Makes sure suppliers are loaded, then starts the suggestion, Besoins and franco loads;
        /// their results fill the view as they arrive.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _fournisseursLoader.EnsureLoaded();
            LoadSuggestionsAsync();
            LoadBesoinsAsync();
            ChargerFrancosAsync();
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// Static sidebar entry whose action opens this view in the tab region.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Centrale commandes",
            Icon1Path = "pack://application:,,,/Ressources/Icons/CentraleCmdSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/CentraleCmdSidebar2.png",
            ToolTip = "Ouvre le tableau de réapprovisionnement et la préparation des commandes fournisseurs"
        };

        /// <summary>
        /// The three bonus kinds offered for choice, each paired with its display label.
        /// </summary>
        public static IReadOnlyList<BonusOption> TypesBonusOptions { get; } = new[]
        {
            new BonusOption(TypeBonus.Ristourne, "Remise %"),
            new BonusOption(TypeBonus.UG_Pourcent, "UG %"),
            new BonusOption(TypeBonus.UG_Qte, "UG boîtes"),
        };
        /// <summary>Mémorise les saisies du poste.</summary>
        internal static bool MemorisationPoste = true;

        /// <summary>Molécules à marge thérapeutique étroite.</summary>
        private static readonly string[] MoleculesMargeEtroite =
        {
            "LEVOTHYROX", "LIOTHYRONINE", "CARBAMAZEPINE", "OXCARBAZEPINE", "PHENYTOINE",
            "VALPRO", "LAMOTRIGINE", "LEVETIRACETAM", "PHENOBARBITAL", "TOPIRAMATE",
            "WARFARINE", "ACENOCOUMAROL", "FLUINDIONE", "CICLOSPORINE", "TACROLIMUS",
            "EVEROLIMUS", "SIROLIMUS", "MYCOPHENOL", "LITHIUM", "DIGOXINE",
            "THEOPHYLLINE", "PRIMIDONE", "ETHOSUXIMIDE", "ZONISAMIDE", "LACOSAMIDE",
            "CLOBAZAM", "CLOZAPINE", "AMIODARONE", "METHOTREXATE", "INSULIN",
            "FLECAINIDE", "CARBIMAZOLE", "CLONAZEPAM", "PROPYLTHIOURACILE", "AZATHIOPRINE",
            "QUINIDINE", "FLUDROCORTISONE", "MERCAPTOPURINE", "LEVODOPA", "CARBIDOPA",
            "RIVAROXABAN", "APIXABAN", "DABIGATRAN", "EDOXABAN",
        };

        /// <summary>
        /// Pairs a bonus type with the label shown for it; as a record struct it compares by value.
        /// </summary>
        public readonly record struct BonusOption(TypeBonus Value, string Label);
    }
}
