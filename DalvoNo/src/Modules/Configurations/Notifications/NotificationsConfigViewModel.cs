/*
 * Backs a settings screen where the pharmacist picks which alerts are active, which channels
 * (Telegram, mobile push) carry them, and which products, insured persons or cash-operation
 * reasons they watch. The constructor builds a fixed list of rule rows with defaults. Each
 * navigation to the screen reads the saved values from the database onto those rows, and the save
 * command writes them back in one SaveChangesAsync. Four rules flagged ReglageLocal live in their
 * own single-row tables keyed by Id 1, while the rest map by Type to NotificationRegles rows with
 * child targets. After a save, the notification service and related caches are invalidated so the
 * new settings apply at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.CHIFA.Surveillance;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Modules.Core.Notifications.Entrees;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.Configurations.Notifications
{
    [SecureResource("NotificationsConfiguration")]
    public class NotificationsConfigViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Notification service; in this class it is only used to drop its cached rule list after a
        /// save.
        /// </summary>
        private readonly NotificationsOfficineService _service;
        /// <summary>
        /// Supplies the product and insured lookup lists shown in each rule's target picker.
        /// </summary>
        private readonly IForeignKeyCacheService _lookups;

        /// <summary>
        /// Drives the save command's CanExecute, so the button is disabled during both loading and
        /// saving.
        /// </summary>
        private bool _isBusy;
        private string _statut;

        /// <summary>
        /// Shared by every product-targeted rule's picker, and also used to resolve a product's
        /// display name when a target is added.
        /// </summary>
        private IEnumerable<ForeignKeyEntity<Guid>> _produits;
        private Guid? _produitSelectionne;
        /// <summary>
        /// Holds only clients with a non-empty NSS, because that number is the key stored for an
        /// insured target.
        /// </summary>
        private IEnumerable<ForeignKeyEntity> _assures;
        private int? _assureSelectionne;

        /// <summary>
        /// Every value of the PeriodiciteRapport enum, offered in the report rule's period
        /// selector.
        /// </summary>
        public List<PeriodiciteRapport> Periodicites { get; }
        /// <summary>
        /// Hours 0 to 23 for the report send-time selector.
        /// </summary>
        public List<int> Heures { get; }
        /// <summary>
        /// Rows are added only by ConstruireRegles, called once from the constructor, so the
        /// PropertyChanged handlers attached there cover every row. The order of Add calls is the
        /// order shown on screen.
        /// </summary>
        public ObservableCollection<RegleVm> Regles { get; } = new ObservableCollection<RegleVm>();

        /// <summary>
        /// Save button; CanExecute is re-evaluated whenever IsBusy changes.
        /// </summary>
        public DelegateCommand EnregistrerCommand { get; }
        /// <summary>
        /// The command parameter is the rule row whose own picker holds the chosen product or
        /// insured person.
        /// </summary>
        public DelegateCommand<RegleVm> AjouterCibleCommand { get; }
        /// <summary>
        /// Takes object because the binding passes the clicked item; anything that is not a CibleVm
        /// is ignored.
        /// </summary>
        public DelegateCommand<object> RetirerCibleCommand { get; }

        public NotificationsConfigViewModel(NotificationsOfficineService service, IForeignKeyCacheService lookups)
        {
            _service = service;
            _lookups = lookups;

            // ObservesProperty makes Prism raise CanExecuteChanged when IsBusy changes, so a
            // second save cannot start while one is running. Errors are caught inside
            // EnregistrerAsync and reported through Statut.
            EnregistrerCommand = new DelegateCommand(async () => await EnregistrerAsync(), () => !IsBusy)
                .ObservesProperty(() => IsBusy);
            AjouterCibleCommand = new DelegateCommand<RegleVm>(async r => await AjouterCibleAsync(r));
            RetirerCibleCommand = new DelegateCommand<object>(RetirerCible);

            // Enum.GetValues returns the values in ascending numeric order, which is the order
            // they appear in the selector.
            Periodicites = Enum.GetValues(typeof(PeriodiciteRapport)).Cast<PeriodiciteRapport>().ToList();
            // Range(0, 24) yields 24 values, from 0 through 23.
            Heures = Enumerable.Range(0, 24).ToList();

            // Must run before the subscription loop below, or that loop would find an empty
            // collection and the summary would never refresh.
            ConstruireRegles();

            // La synthèse en tête de page se recalcule dès qu'une règle change.
            foreach (var r in Regles)
                r.PropertyChanged += (_, _) => RafraichirSynthese();
        }

        /// <summary>Le chat du pharmacien Telegram est-il saisi dans ⚙Officine ?</summary>
        public bool ChatTelegramConfigure
        {
            // A null settings cache and a whitespace-only chat id both count as not configured.
            get => !string.IsNullOrWhiteSpace(ParametresCache.Current?.TelegramChatIdPharmacien);
        }

        /// <summary>Un canal Telegram est coché, mais sans destinataire : l'alerte ne partirait nulle part.</summary>
        public bool AvertirChatManquant => !ChatTelegramConfigure
                                           && Regles.Any(r => r.Actif && r.ParTelegram);

        /// <summary>Nombre de règles actives — vu d'un coup, plutôt que de tout rebalayer.</summary>
        public int NbReglesActives => Regles.Count(r => r.Actif);

        /// <summary>Règles actives qui n'enverront rien : aucun canal, ou cible prévue mais vide. Les plus dangereuses — elles donnent l'illusion d'être couvertes.</summary>
        public int NbReglesMuettes => Regles.Count(r => r.Actif && (r.SansCanal || r.CiblesVides));

        /// <summary>
        /// Lets the view show a warning banner without comparing numbers itself.
        /// </summary>
        public bool ADesReglesMuettes => NbReglesMuettes > 0;

        /// <summary>Recalcule les compteurs de synthèse et vérifie qu'aucune règle ne reste muette sans qu'on le sache.</summary>
        private void RafraichirSynthese()
        {
            // The summary properties have no backing field or setter, so the view only re-reads
            // them when they are raised here by name. ChatTelegramConfigure is raised as well, so
            // a chat id entered elsewhere shows up after any rule edit.
            RaisePropertyChanged(nameof(NbReglesActives));
            RaisePropertyChanged(nameof(NbReglesMuettes));
            RaisePropertyChanged(nameof(ADesReglesMuettes));
            RaisePropertyChanged(nameof(AvertirChatManquant));
            RaisePropertyChanged(nameof(ChatTelegramConfigure));
        }
        
        // ------------------------------------------------------------------
        //  Propriétés d'état
        // ------------------------------------------------------------------

        public bool IsBusy
        {
            get => _isBusy;
            // SetProperty raises PropertyChanged only when the value actually differs.
            set => SetProperty(ref _isBusy, value);
        }

        public string Statut
        {
            get => _statut;
            set => SetProperty(ref _statut, value);
        }

        public IEnumerable<ForeignKeyEntity<Guid>> Produits
        {
            get => _produits;
            set => SetProperty(ref _produits, value);
        }

        public Guid? ProduitSelectionne
        {
            get => _produitSelectionne;
            set => SetProperty(ref _produitSelectionne, value);
        }

        public IEnumerable<ForeignKeyEntity> Assures
        {
            get => _assures;
            set => SetProperty(ref _assures, value);
        }

        public int? AssureSelectionne
        {
            get => _assureSelectionne;
            set => SetProperty(ref _assureSelectionne, value);
        }

        /// <summary>
        /// Flags set here are defaults for a fresh database. ChargerAsync overwrites Actif and the
        /// channels for every row that has a saved record. Flags such as AcceptesCibles, EstSeuil,
        /// EstRapport and ReglageLocal decide how each row is loaded and saved.
        /// </summary>
        private void ConstruireRegles()
        {
            // Les textes reprennent ceux du push Android — un pharmacien ne voit pas
            // « AlerteCaisse » là-bas et « clôture de caisse » ici.
            Regles.Add(new RegleVm
            {
                Type = TypeRegleNotification.ClotureCaisse,
                Titre = "Clôture de caisse",
                Description = "À chaque clôture : montant théorique, compté, écart, "
                              + "encaissements par mode de règlement et employé."
            });
            // No flags set: starts inactive with no channel until a saved row says otherwise.
            Regles.Add(new RegleVm
            {
                Type = TypeRegleNotification.InstanceCreee,
                Titre = "Nouvelle instance CHIFA",
                Description = "Une vente CHIFA laissée en instance — l'argent de "
                              + "l'officine est engagé tant qu'elle n'est pas réglée."
            });
            // Starts active with push only; a saved row replaces these defaults on load.
            Regles.Add(new RegleVm
            {
                Type = TypeRegleNotification.BordereauRegle,
                Titre = "Bordereau réglé par la CNAS",
                Description = "Dès que la CNAS publie le journal de paiement (Telegram : ordonnances payées et rejetées, avant le virement), puis quand un montant viré apparaît au suivi CNAS : montant, date, rejets. Détecté par l'agent, même poste éteint.",
                Actif = true, ParPush = true
            });
            // EstSeuil is the only flag that lets SeuilPersonnalise reach the database; other
            // rules save a null threshold.
            Regles.Add(new RegleVm
            {
                Type = TypeRegleNotification.StockSeuil,
                Titre = "Rupture ou seuil de stock",
                Description = "Quand un produit surveillé tombe à 0 ou sous son seuil. "
                              + "Sans seuil saisi, le point de réapprovisionnement calculé du "
                              + "produit est utilisé.",
                AcceptesCibles = true,
                TypeCible = TypeCibleNotification.Produit,
                EstSeuil = true
            });
            // Targets are product Guids added through AjouterCibleAsync, stored as their string
            // form.
            Regles.Add(new RegleVm
            {
                Type = TypeRegleNotification.MouvementProduit,
                Titre = "Mouvement d'un produit surveillé",
                Description = "Toute entrée ou sortie sur les produits choisis.",
                AcceptesCibles = true,
                TypeCible = TypeCibleNotification.Produit
            });
            // Targets for this rule are keyed by NSS, not by the client's database Id.
            Regles.Add(new RegleVm
            {
                Type = TypeRegleNotification.CarteChifaAssure,
                Titre = "Carte CHIFA d'un assuré surveillé",
                Description = "Dès que la carte d'un assuré choisi est introduite dans le lecteur.",
                AcceptesCibles = true,
                TypeCible = TypeCibleNotification.Assure
            });
            // Plain rule with no targets or motifs; only Actif and the channels are saved.
            Regles.Add(new RegleVm
            {
                Type = TypeRegleNotification.SortieSaisieManuelle,
                Titre = "Vente saisie à la main",
                Description = "Ligne vendue par nom ou par prix, sans code-barres — risque de "
                              + "fausser le stock."
            });
            // ReglageLocal sends this rule to the AlertesMargeEntree table instead of
            // NotificationRegles. That table keeps no push flag, so ParPush is forced to false on
            // load.
            Regles.Add(new RegleVm
            {
                Type = TypeRegleNotification.MargeEntreeAnormale,
                Titre = "Marge anormale à l'entrée",
                Description = "À l'enregistrement d'une entrée fournisseur : lot vendu à "
                              + "perte ou sans marge, marge sous le minimum fixé pour le "
                              + "produit (Parapharmacie ▸ « Marge min. % »), ou nettement "
                              + "sous sa marge habituelle. Un message par enregistrement, "
                              + "sur Telegram.",
                ReglageLocal = true, AvecPush = false
            });
            // The tracked entry natures for this rule are saved as a semicolon-separated key list
            // in AlertesMouvementsEntrees.TypesSuivis, not as target rows.
            var entrees = new RegleVm
            {
                Type = TypeRegleNotification.MouvementEntree,
                Titre = "Entrée créée, modifiée ou supprimée",
                Description = "Entrée fournisseur, avoir, inventaire, régularisation, "
                              + "achat client ou échange reçu : tout le détail (en-tête et "
                              + "lignes) à la création et à la suppression ; pour une "
                              + "modification, exactement ce qui a changé (avant → après). "
                              + "Un message par entrée, envoyé 1 min 30 après la dernière "
                              + "saisie, sur Telegram.",
                ReglageLocal = true, AvecPush = false,
                AfficheMotifs = true, TitreMotifs = "ENTRÉES SUIVIES",
                AideMotifs = "Sans coche, toutes les natures d'entrée sont signalées."
            };
            // Box keys come from ChampsEntrees.Natures, and TypesSuivis is matched against these
            // same keys when loading.
            foreach (var nature in ChampsEntrees.Natures)
                entrees.Motifs.Add(new MotifCaisseVm { Cle = nature.Cle, Libelle = nature.Libelle });
            // Added only after its motif list is filled, so the row is complete when the view
            // first binds it.
            Regles.Add(entrees);
            // Stored in AlertesAvisControleMedical, which, unlike the margin and entry alerts,
            // does keep a push flag.
            Regles.Add(new RegleVm
            {
                Type = TypeRegleNotification.AvisControleMedical,
                Titre = "Avis du contrôle médical CNAS",
                Description = "Dès que la réponse à une demande d'avis médical arrive "
                              + "dans CHIFA (accord, accord partiel, rejet, ou décision "
                              + "modifiée) : ordonnance, bénéficiaire, et pour chaque "
                              + "médicament ce qui est accordé ou rejeté, et le téléphone "
                              + "du patient. Détecté par l'agent.",
                ReglageLocal = true
            });
            // Starts active on both channels; like the other ReglageLocal rules, it keeps these
            // defaults until its single saved row exists.
            Regles.Add(new RegleVm
            {
                Type = TypeRegleNotification.FactureChifaNonImportee,
                Titre = "Ordonnance non importée",
                Description = "Une ordonnance signée dans CHIFA qu'aucune vente "
                              + "DalvoNo ne porte : la CNAS sera facturée, le stock "
                              + "n'a pas bougé et la caisse ne l'a pas vue. Numéro, "
                              + "bénéficiaire, part caisse et ancienneté. Détectée par "
                              + "l'agent.",
                ReglageLocal = true,
                Actif = true, ParTelegram = true, ParPush = true
            });
            // EstRapport makes the chosen period reach the database. Its ticked boxes are saved as
            // MotifCaisse target rows.
            var rapport = new RegleVm
            {
                Type = TypeRegleNotification.RapportPeriodique,
                Titre = "Rapport d'activité",
                Description = "Chiffre d'affaires, bénéfice et indices clés de la période. "
                              + "Envoyé par l'agent, même poste éteint.",
                EstRapport = true,
                AfficheMotifs = true,
                TitreMotifs = "TOTAUX DE CAISSE À INCLURE",
                AideMotifs = "Cochez les opérations dont vous voulez le total dans le "
                             + "rapport. Sans coche, aucun total n'est ajouté — le rapport "
                             + "reste tel qu'il est aujourd'hui."
            };
            // Boxes must exist before loading, because ChargerAsync ticks them by comparing target
            // keys with each box key.
            RemplirMotifs(rapport);
            Regles.Add(rapport);

            // Same storage as the report: ticked boxes become MotifCaisse targets, and no tick
            // means all operations are reported.
            var operations = new RegleVm
            {
                Type = TypeRegleNotification.OperationCaisse,
                Titre = "Opération de caisse",
                Description = "À chaque opération saisie à la caisse : montant, employé, poste "
                              + "et observation. Cochez les opérations à suivre — sans coche, "
                              + "toutes sont signalées.",
                EstOperationCaisse = true,
                AfficheMotifs = true,
                TitreMotifs = "OPÉRATIONS SUIVIES",
                AideMotifs = "Sans coche, toutes les opérations sont signalées."
            };
            // Same list of observable cash operations as the report rule, but kept in a separate
            // row with its own ticks.
            RemplirMotifs(operations);
            Regles.Add(operations);
        }

        /// <summary>
        /// Les cases à cocher se lisent dans les observations des définitions :
        /// « Entrée», « Sortie», « Avance»… — il faut ôter l'espace de tête avant
        /// de comparer, sinon aucune coche ne retrouverait son motif.
        /// </summary>
        private static void RemplirMotifs(RegleVm regle)
        {
            // The key is the enum member name, which is the value saved as CleCible and matched
            // case-insensitively on load.
            foreach (var motif in MotifsOperationCaisse.Observables)
                regle.Motifs.Add(new MotifCaisseVm
                {
                    Cle = motif.ToString(),
                    Libelle = LibelleMotif(motif)
                });
        }

        private static string LibelleMotif(MotifOperationCaisse motif)
        {
            // Reflection finds the enum field that carries the Display attribute. For a value with
            // no named member, GetField returns null and the enum's text is used instead.
            var field = motif.GetType().GetField(motif.ToString());
            var display = field?.GetCustomAttributes(typeof(System.ComponentModel.DataAnnotations.DisplayAttribute), false)
                .Cast<System.ComponentModel.DataAnnotations.DisplayAttribute>()
                .FirstOrDefault();

            // Example: a Display name " Avance" becomes "Avance"; with no Display attribute the
            // member name is used as it is.
            return (display?.Name ?? motif.ToString()).Trim();
        }

        // ------------------------------------------------------------------
        //  Chargement
        // ------------------------------------------------------------------

        private async Task ChargerAsync()
        {
            // Set before any await, so the save button is disabled while loading.
            IsBusy = true;
            try
            {
                // A fresh context per load, disposed when the try block ends.
                using var db = new AppDbContext();

                // Read-only query, so tracking is off; Include brings each rule's targets in the
                // same query.
                var enBase = await db.NotificationRegles
                    .AsNoTracking()
                    .Include(r => r.Cibles)
                    .ToListAsync();

                // These four tables each hold at most the row with Id 1. A null result means the
                // alert was never saved, and its row keeps its constructor defaults.
                var alerteMarge = await db.AlertesMargeEntree.AsNoTracking().FirstOrDefaultAsync(a => a.Id == 1);
                var alerteEntrees = await db.AlertesMouvementsEntrees.AsNoTracking().FirstOrDefaultAsync(a => a.Id == 1);
                var alerteAvisCm = await db.AlertesAvisControleMedical.AsNoTracking().FirstOrDefaultAsync(a => a.Id == 1);
                var alerteNonImportees = await db.AlertesFacturesNonImportees.AsNoTracking().FirstOrDefaultAsync(a => a.Id == 1);

                // Row properties and collections are bound to the view, so they are updated on the
                // UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // ConstruireRegles adds each rule type once, so each of these four loops
                    // touches at most one row.
                    foreach (var vm in Regles.Where(v => v.ReglageLocal
                                 && v.Type == TypeRegleNotification.MargeEntreeAnormale))
                    {
                        if (alerteMarge == null) continue;
                        vm.Actif = alerteMarge.Actif;
                        vm.ParTelegram = alerteMarge.ParTelegram;
                        // The margin alert has no push flag in storage, so push is always shown
                        // off.
                        vm.ParPush = false;
                    }
                    foreach (var vm in Regles.Where(v => v.ReglageLocal
                                 && v.Type == TypeRegleNotification.AvisControleMedical))
                    {
                        if (alerteAvisCm == null) continue;
                        vm.Actif = alerteAvisCm.Actif;
                        vm.ParTelegram = alerteAvisCm.ParTelegram;
                        vm.ParPush = alerteAvisCm.ParPush;
                    }
                    foreach (var vm in Regles.Where(v => v.ReglageLocal
                                 && v.Type == TypeRegleNotification.FactureChifaNonImportee))
                    {
                        if (alerteNonImportees == null) continue;
                        vm.Actif = alerteNonImportees.Actif;
                        vm.ParTelegram = alerteNonImportees.ParTelegram;
                        vm.ParPush = alerteNonImportees.ParPush;
                    }
                    foreach (var vm in Regles.Where(v => v.ReglageLocal
                                 && v.Type == TypeRegleNotification.MouvementEntree))
                    {
                        if (alerteEntrees == null) continue;
                        vm.Actif = alerteEntrees.Actif;
                        vm.ParTelegram = alerteEntrees.ParTelegram;
                        vm.ParPush = false;
                        // Example: TypesSuivis "A; B;;" splits to ["A","B"]. A box whose key is
                        // "b" is ticked, since the comparison ignores case. A null value gives no
                        // ticks, which means every nature is reported.
                        var suivis = (alerteEntrees.TypesSuivis ?? "")
                            .Split(';', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
                        foreach (var motif in vm.Motifs)
                            motif.Actif = suivis.Contains(motif.Cle,
                                System.StringComparer.OrdinalIgnoreCase);
                    }
                    // The remaining rules are matched to saved rows by Type; a rule with no saved
                    // row keeps its defaults.
                    foreach (var vm in Regles.Where(v => !v.ReglageLocal))
                    {
                        var enBaseRegle = enBase.FirstOrDefault(r => r.Type == vm.Type);
                        if (enBaseRegle == null) continue;

                        vm.Actif = enBaseRegle.Actif;
                        vm.ParTelegram = enBaseRegle.ParTelegram;
                        vm.ParPush = enBaseRegle.ParPush;
                        // A stored null period falls back to the enum's default value.
                        vm.Periodicite = enBaseRegle.Periodicite ?? default;
                        vm.HeureEnvoi = enBaseRegle.HeureEnvoi;
                        // Copied for every rule type, but on save it is kept only for the
                        // stock-threshold rule.
                        vm.SeuilPersonnalise = enBaseRegle.SeuilPersonnalise;

                        // Cleared first so a repeat navigation does not duplicate the targets
                        // already shown.
                        vm.Cibles.Clear();
                        foreach (var c in enBaseRegle.Cibles)
                            vm.Cibles.Add(new CibleVm
                            {
                                CleCible = c.CleCible,
                                Libelle = c.Libelle,
                                TypeCible = c.TypeCible,
                                Motif = c.Motif,
                                AjouteLe = c.AjouteLe
                            });
                        // For rules with boxes, the saved targets hold motif keys: a box is ticked
                        // when any target's CleCible equals its key, ignoring case.
                        if (vm.AfficheMotifs)
                            foreach (var motif in vm.Motifs)
                                motif.Actif = enBaseRegle.Cibles.Any(c =>
                                    string.Equals(c.CleCible, motif.Cle, System.StringComparison.OrdinalIgnoreCase));
                    }
                });

                // Listes des produits et des assurés pour les sélecteurs d'ajout de cible.
                var produits = await _lookups.GetLookupListAsync<ProduitSet, Guid>(
                    p => p.NomCommercial);

                // The filter keeps out clients without an NSS, because such a client could never
                // be matched to a CHIFA card.
                var assures = await _lookups.GetLookupListAsync<ClientSet>(
                    c => c.Nom,
                    q => q.Where(c => c.NSS != null && c.NSS != ""));

                // Assigned together so both pickers update in a single UI pass.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Produits = produits;
                    Assures = assures;
                });
            }
            catch (Exception ex)
            {
                // Any failure from the database or the lookups ends here. Rows updated before the
                // failure keep their new values.
                Statut = $"Chargement impossible : {ex.Message}";
            }
            finally
            {
                // Runs on success and on failure, so the save button is always enabled again.
                IsBusy = false;
            }
        }

        // ------------------------------------------------------------------
        //  Gestion des cibles
        // ------------------------------------------------------------------

        private async Task AjouterCibleAsync(RegleVm regle)
        {
            // A null command parameter is ignored without changing the status text.
            if (regle == null) return;

            CibleVm cible = null;

            // The pattern unwraps the nullable selection; an empty Guid is treated as no choice at
            // all.
            if (regle.TypeCible == TypeCibleNotification.Produit && regle.ProduitSelectionne is { } pid && pid != Guid.Empty)
            {
                // The label is null if the lookup list has not loaded or the product is not in it.
                var libelle = Produits?.FirstOrDefault(p => p.Id == pid)?.Value;
                cible = new CibleVm
                {
                    CleCible = pid.ToString(),
                    Libelle = libelle,
                    TypeCible = TypeCibleNotification.Produit
                };
            }
            else if (regle.TypeCible == TypeCibleNotification.Assure && regle.AssureSelectionne is { } cid)
            {
                // On stocke le NSS : c'est le seul identifiant qu'une carte CHIFA puisse
                // fournir, donc le seul utilisable pour surveiller un assuré précis.
                using var db = new AppDbContext();
                // Only the NSS and the name parts are fetched; a client Id that no longer exists
                // gives null.
                var c = await db.Clients.AsNoTracking().Where(c => c.Id == cid)
                    .Select(c => new { c.NSS, c.Nom, c.Prenom })
                    .FirstOrDefaultAsync();

                // A client without an NSS produces no target and falls through to the prompt
                // below.
                if (!string.IsNullOrEmpty(c?.NSS))
                    cible = new CibleVm
                    {
                        CleCible = c.NSS,
                        Libelle = $"{c.Nom} {c.Prenom}".Trim(),
                        TypeCible = TypeCibleNotification.Assure
                    };
            }

            // Reached when nothing was selected, when the client has no NSS, or when the rule's
            // target type is neither product nor insured.
            if (cible == null)
            {
                // Any target type other than Produit gets the insured prompt.
                Statut = regle.TypeCible == TypeCibleNotification.Produit
                    ? "Choisissez d'abord un produit dans la liste de cette règle."
                    : "Choisissez d'abord un assuré. Seuls les clients ayant un NSS sont "
                      + "proposés — c'est le NSS que la carte CHIFA fournit.";
                return;
            }

            // Duplicates are found by key, ignoring case, so the same product or NSS cannot be
            // added twice to one rule.
            if (regle.Cibles.Any(c => string.Equals(c.CleCible, cible.CleCible, StringComparison.OrdinalIgnoreCase)))
            {
                Statut = $"« {cible.Libelle} » est déjà surveillé par cette règle.";
                return;
            }

            // The target lives only in memory until saved. The rule's pickers are reset so the
            // next add starts empty.
            Application.Current.Dispatcher.Invoke(() =>
            {
                regle.Cibles.Add(cible);
                // Lets the row refresh whatever it shows about its targets, such as the
                // empty-target state counted in NbReglesMuettes.
                regle.RafraichirCibles();
                regle.ProduitSelectionne = null;
                regle.AssureSelectionne = null;
                Statut = $"« {cible.Libelle} » ajouté. N'oubliez pas d'enregistrer.";
            });
        }

        /// <summary>
        /// Finds the owning rule by reference, because the clicked target carries no link back to
        /// its rule.
        /// </summary>
        private void RetirerCible(object parametre)
        {
            if (parametre is not CibleVm cible) return;

            var regle = Regles.FirstOrDefault(r => r.Cibles.Contains(cible));
            if (regle == null) return;

            // Like adding, removing changes nothing in the database until the next save.
            regle.Cibles.Remove(cible);
            regle.RafraichirCibles();
        }

        // ------------------------------------------------------------------
        //  Enregistrement
        // ------------------------------------------------------------------

        private async Task EnregistrerAsync()
        {
            // Blocks a second save and the load while this one runs.
            IsBusy = true;
            Statut = "Enregistrement…";
            try
            {
                using var db = new AppDbContext();

                // Loaded with tracking so the edits below are picked up by SaveChangesAsync.
                var enBase = await db.NotificationRegles
                    .Include(r => r.Cibles)
                    .ToListAsync();

                foreach (var vm in Regles.Where(v => v.ReglageLocal
                             && v.Type == TypeRegleNotification.MargeEntreeAnormale))
                {
                    // Insert-or-update of the single Id 1 row; this rule has no push field to
                    // write.
                    var a = await db.AlertesMargeEntree.FirstOrDefaultAsync(x => x.Id == 1);
                    if (a == null) { a = new AlerteMargeEntreeSet { Id = 1 }; db.AlertesMargeEntree.Add(a); }
                    a.Actif = vm.Actif;
                    a.ParTelegram = vm.ParTelegram;
                    // Local time, the same clock used for the other modification stamps in this
                    // method.
                    a.ModifieLe = DateTime.Now;
                }
                foreach (var vm in Regles.Where(v => v.ReglageLocal
                             && v.Type == TypeRegleNotification.AvisControleMedical))
                {
                    // Insert-or-update of the single Id 1 row, including the push flag.
                    var a = await db.AlertesAvisControleMedical.FirstOrDefaultAsync(x => x.Id == 1);
                    if (a == null) { a = new AlerteAvisControleMedicalSet { Id = 1 }; db.AlertesAvisControleMedical.Add(a); }
                    a.Actif = vm.Actif;
                    a.ParTelegram = vm.ParTelegram;
                    a.ParPush = vm.ParPush;
                    a.ModifieLe = DateTime.Now;
                }
                foreach (var vm in Regles.Where(v => v.ReglageLocal
                             && v.Type == TypeRegleNotification.FactureChifaNonImportee))
                {
                    // Same single-row pattern; the saved flags are the ones ChargerAsync reads
                    // back on the next load.
                    var a = await db.AlertesFacturesNonImportees.FirstOrDefaultAsync(x => x.Id == 1);
                    if (a == null) { a = new AlerteFacturesNonImporteesSet { Id = 1 }; db.AlertesFacturesNonImportees.Add(a); }
                    a.Actif = vm.Actif;
                    a.ParTelegram = vm.ParTelegram;
                    a.ParPush = vm.ParPush;
                    a.ModifieLe = DateTime.Now;
                }
                foreach (var vm in Regles.Where(v => v.ReglageLocal
                             && v.Type == TypeRegleNotification.MouvementEntree))
                {
                    // Single-row pattern again, plus the list of tracked entry natures.
                    var a = await db.AlertesMouvementsEntrees.FirstOrDefaultAsync(x => x.Id == 1);
                    if (a == null) { a = new AlerteMouvementsEntreesSet { Id = 1 }; db.AlertesMouvementsEntrees.Add(a); }
                    a.Actif = vm.Actif;
                    a.ParTelegram = vm.ParTelegram;
                    var cochees = vm.Motifs.Where(m => m.Actif).Select(m => m.Cle).ToList();
                    // Example: ticked keys A and B give "A;B". With no tick the field becomes
                    // null, which ChargerAsync reads back as no ticks and which means every nature
                    // is reported.
                    a.TypesSuivis = cochees.Count == 0 ? null : string.Join(";", cochees);
                    a.ModifieLe = DateTime.Now;
                }

                // Rules that are not local map one-to-one by Type onto NotificationRegles rows.
                foreach (var vm in Regles.Where(v => !v.ReglageLocal))
                {
                    var enBaseRegle = enBase.FirstOrDefault(r => r.Type == vm.Type);
                    // A rule saved for the first time gets a new row stamped with its creation
                    // time.
                    if (enBaseRegle == null)
                    {
                        enBaseRegle = new NotificationRegleSet
                        {
                            Type = vm.Type,
                            CreeLe = DateTime.Now
                        };
                        db.NotificationRegles.Add(enBaseRegle);
                    }

                    enBaseRegle.Actif = vm.Actif;
                    enBaseRegle.ParTelegram = vm.ParTelegram;
                    enBaseRegle.ParPush = vm.ParPush;

                    // Only the report keeps a period and only the threshold rule keeps a
                    // threshold; the others store null. The send hour is stored for every rule.
                    enBaseRegle.Periodicite = vm.EstRapport ? vm.Periodicite : null;
                    enBaseRegle.HeureEnvoi = vm.HeureEnvoi;
                    enBaseRegle.SeuilPersonnalise = vm.EstSeuil ? vm.SeuilPersonnalise : null;

                    enBaseRegle.ModifieLe = DateTime.Now;

                    if (vm.AfficheMotifs)
                    {
                        // L'affichage est recréé depuis les cases : une case qu'on
                        // vient de décocher doit repartir, pas rester en base.
                        vm.Cibles.Clear();
                        // Rows with boxes therefore save exactly the ticked motifs as MotifCaisse
                        // targets, and nothing else.
                        foreach (var motif in vm.Motifs.Where(m => m.Actif))
                            vm.Cibles.Add(new CibleVm
                            {
                                CleCible = motif.Cle,
                                Libelle = motif.Libelle,
                                TypeCible = TypeCibleNotification.MotifCaisse
                            });
                    }

                    // Les cibles sont recréées en bloc : la liste cochée fait foi.
                    enBaseRegle.Cibles.Clear();
                    // Every target row is rebuilt from the view row, keeping its added-on stamp
                    // and reason.
                    foreach (var cible in vm.Cibles)
                        enBaseRegle.Cibles.Add(new NotificationRegleCibleSet
                        {
                            TypeCible = cible.TypeCible,
                            CleCible = cible.CleCible,
                            Libelle = cible.Libelle,
                            Motif = cible.Motif,
                            AjouteLe = cible.AjouteLe
                        });
                }

                // A single call commits the single-row alerts and the rule rows together. If it
                // throws, the catch reports the error and nothing after it runs.
                await db.SaveChangesAsync();

                // Le service garde la liste en cache : sans cela, les changements
                // ne seraient pris en compte qu'au prochain redémarrage.
                _service.Invalider();
                // These refreshes run only after a successful commit, so they see the new
                // settings.
                CartesSurveilleesService.RafraichirAsync();
                JournalMouvementsEntrees.Invalider();

                // Shows hours and minutes only, as confirmation on the same screen.
                Statut = $"Enregistré à {DateTime.Now:HH:mm}.";
            }
            catch (Exception ex)
            {
                // The rows keep the user's edits, so the save can be retried.
                Statut = $"Échec de l'enregistrement : {ex.Message}";
            }
            finally
            {
                // Always re-enables the save button.
                IsBusy = false;
            }
        }

        // ------------------------------------------------------------------
        //  Navigation (INavigationAware)
        // ------------------------------------------------------------------

        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Reloads on every visit, replacing any unsaved edits left on the rows. ChargerAsync
            // catches its own exceptions, so nothing escapes this async void handler.
            await ChargerAsync();
        }

        /// <summary>
        /// Returning true makes Prism reuse this same instance for every navigation to the view.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        /// <summary>
        /// Nothing to release on leaving; unsaved edits stay in memory until the next visit reloads
        /// the rows.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        #region AppCommand

        /// <summary>
        /// Opens the screen in the main tab region by the view's type name, so OnNavigatedTo then
        /// loads the data.
        /// </summary>
        private static async Task AppCommandAction()
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", $"{nameof(NotificationsConfigView)}");
            });
        }

        /// <summary>
        /// Static entry used by the application's menu to show this screen; the caption, icons and
        /// tooltip come from here.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Notifications",
            Icon1Path = @"pack://application:,,,/Ressources/Icons/ParametresSidebar1.png",
            Icon2Path = @"pack://application:,,,/Ressources/Icons/ParametresSidebar2.png",
            ToolTip = "Choisir les alertes du pharmacien (Telegram / mobile) et les produits ou assurés surveillés"
        };
        #endregion
    }
}
