using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Ioc;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Infrastructure;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Postes;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Ressources.UserControls;
using System.Collections.ObjectModel;
using System.Windows;
using DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;
using System.Linq.Expressions;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses
{
    public partial class OperationsCaisseViewModel : EntityViewModel<OperationCaisseSet>, IJournalTotaux
    {

        private readonly DalvoNo.Core.DataAccess.Repository<ClientSet> _clientRepository;
        private readonly Func<AppDbContext> _dbFactory;
        private readonly SearchViewModel<OperationCaisseSet> _searchVm;
        private readonly AnnulationOperationCaisseService? _annulation;
        private readonly ICriticalActionGate? _gate;
        private bool verserSansControleDoublon;
        public const string RessourceAnnulation = "JournalOperationsCaisse";
        public const string ActionAnnulation = "Annuler";

        public ObservableCollection<JournalTotal> JournalTotaux { get; }

        internal async Task RafraichirTotauxAsync()
        {
            // The two totals are summed with the search filter currently applied, so they follow
            // the visible list.
            var totaux = await JournalTotauxCalculateur.SommesAsync<OperationCaisseSet>(_dbFactory, _searchVm?.GeneratedLinqPredicate,
                ("Alimentations", o => (o.TypeOperationCaisse == TypeOperationCaisse.Entree ? o.Montant : 0)),
                ("Retraits", o => (o.TypeOperationCaisse == TypeOperationCaisse.Sortie ? o.Montant : 0)));
            // JournalTotaux is bound to the view, so it is rebuilt on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                JournalTotaux.Clear();
                foreach (var t in totaux) JournalTotaux.Add(t);
            });
        }

        public IEnumerable<TypeOperationCaisse> TypesOperationCaisse { get; }

        private string titreSection;
        /// <summary>
        /// Titre de la saisie affiche a l'ouverture de la vue, d'apres ce qui a ete
        /// demande (affiner, encaisser un client, regler des credits...).
        /// </summary>
        public string TitreSection
        {
            get => titreSection;
            set => SetProperty(ref titreSection, value);
        }

        protected override async Task ValiderIPKableAction(string[] unchangedProps = null)
        {
            // Une session ouverte doit exister pour saisir une operation de caisse.
            if (Entity != null && Entity.Id == 0 && PrincipalViewModel.SessionCaisse == null && !SessionViewModel.EnsureOpen())
                return;
            // Une caisse rattachee doit confirmer sa session avant toute nouvelle saisie.
            if (PosteContext.IsRattache && Entity != null && Entity.Id == 0 && !SessionViewModel.EnsureOpen())
                return;
            // Une saisie manuelle sur le tiroir (alimentation, retrait) exige une identification.
            if (EstSaisieManuelleDuTiroir(Entity) && _gate != null && !_gate.RequireIdentity())
                return;
            try
            {
                await base.ValiderIPKableAction(unchangedProps);
            }
            catch (Exception ex) when (SessionCloseeGuard.EstRefusSessionCloturee(ex, out string messageSession))
            {
                SessionCloseeGuard.Avertir(ex);
            }
        }

        /// <summary>
        /// Vrai pour une opération entièrement saisie à la main sur le tiroir (alimentation,
        /// retrait ou sans motif). Faux pour les lignes créées par les autres modules
        /// (clients, encaissements) et pour les annulations.
        /// </summary>
        internal static bool EstSaisieManuelleDuTiroir(OperationCaisseSet op)
            => op is not null
            && op.Id == 0
            && op.ClientSetId is null
            && op.SortieId is null
            && op.EntreesAchatClientSetId is null
            && op.OperationAnnuleeId is null
            && op.MotifOperationCaisse is default(MotifOperationCaisse) or MotifOperationCaisse.AlimentationCaisse or MotifOperationCaisse.RetraitCaisse;

        private void AfterValiderHandler(object sender, EventArgs e)
        {
            // Alert of the "Opération de caisse" rule, sent once the operation is saved.
            NotifierRegles.PourOperationCaisseAsync(Entity);
            // The drawer opens only when part of the amount was paid in cash. Example: montant 100
            // with MontantTPE 100 does not open it. Balance adjustments never open it, and neither
            // does an attached till.
            if (Entity.Montant - Entity.MontantTPE != decimal.Zero &&
                Entity.MotifOperationCaisse != MotifOperationCaisse.AjustementSolde &&
                !PosteContext.IsRattache)
            {
                // Fire and forget, so the screen does not wait on the drawer hardware; any error
                // from the drawer is not seen here.
                Task.Run(TiroirCaissePhysique.Ouvrir);
            }
            // Starts a fresh entry after every save, which is why the Verser and Ajuster methods
            // fill Entity only after their own NouveauCommand.
            NouveauCommand.Execute();
        }

        /// <summary>
        /// Enregistre un versement client sur le tiroir-caisse, soit en règlement
        /// d'un crédit client, soit en remboursement lorsque c'est autorisé.
        /// </summary>
        /// <param name="montant">Montant versé ; négatif seulement pour un remboursement autorisé.</param>
        /// <param name="clientId">Client concerné par l'opération de caisse.</param>
        /// <param name="motifOperationCaisse">Motif métier de l'entrée.</param>
        /// <param name="observation">Commentaire complémentaire.</param>
        /// <param name="montantTpe">Part du versement réglée par carte TPE.</param>
        /// <param name="autoriserRemboursement">Admet un montant négatif (remboursement).</param>
        public async Task VerserAsync(decimal montant, int clientId,
            MotifOperationCaisse motifOperationCaisse = MotifOperationCaisse.VersementSurCreditClient,
            string observation = "", decimal montantTpe = 0,
            bool autoriserRemboursement = false)
        {
            // Le versement d'un client est toujours crediteur : un montant nul ou negatif
            // serait un mouvement d'argent sans justification tracee. LE REMBOURSEMENT d'un
            // crédit rend l'argent au client : c'est alors un retrait de caisse, donc un
            // montant negatif, qui n'est admis qu'avec la raison (autoriserRemboursement).
            if (montant == decimal.Zero || (montant < decimal.Zero && !autoriserRemboursement))
                throw new ArgumentException("Le montant doit être supérieur à zéro.", nameof(montant));
            // This check runs before NouveauCommand, so a refused duplicate leaves the form
            // exactly as it was.
            if (!verserSansControleDoublon && await EstUnDoublonImmediatAsync(montant, clientId, motifOperationCaisse))
                return; // le même versement vient de passer : on recompte une fois, pas deux

            NouveauCommand.Execute();
            Entity.Montant = montant;
            // Le versement en espèces est le montant total moins la part réglée par carte
            // (TPE) : on borne la part au total pour ne pas créer de solde espèces négatif.
            Entity.MontantTPE = Math.Max(0, Math.Min(montantTpe, montant));
            Entity.ClientSetId = clientId;
            Entity.Observation = observation;
            Entity.TypeOperationCaisse = TypeOperationCaisse.Entree;
            Entity.MotifOperationCaisse = motifOperationCaisse;

            await ValiderIPKableAction();
        }

        /// <summary>
        /// Passe l'opération qui corrige un solde client passé par erreur, dans le sens
        /// indiqué.
        /// </summary>
        public async Task AjusterSoldeClientAsync(int clientId, decimal montant,
            TypeOperationCaisse sens, string observation = "")
        {
            // An adjustment always has a positive amount; its direction comes from sens alone.
            if (montant <= decimal.Zero)
                throw new ArgumentException("Le montant doit être supérieur à zéro.", nameof(montant));

            NouveauCommand.Execute();
            Entity.Montant = montant;
            Entity.MontantTPE = 0;
            Entity.ClientSetId = clientId;
            Entity.Observation = observation;
            Entity.TypeOperationCaisse = sens;
            Entity.MotifOperationCaisse = MotifOperationCaisse.AjustementSolde;

            await ValiderIPKableAction();
        }

        /// <summary>
        /// Vrai si un versement identique vient d'être enregistré il y a moins de trois
        /// secondes, afin de ne pas rejouer l'encaissement.
        /// Le délai est court pour ne pas gêner deux vrais encaissements successifs du
        /// même montant ; et tout refus ici (base indisponible, lecture incertaine) laisse
        /// passer le versement.
        /// </summary>
        private async Task<bool> EstUnDoublonImmediatAsync(decimal montant, int clientId,
            MotifOperationCaisse motif)
        {
            // Uses local time, so the stored operation dates must be local too; otherwise the
            // three-second window would be shifted.
            var depuis = DateTime.Now.AddSeconds(-3);
            try
            {
                await using var ctx = _dbFactory();
                // Only cash entries with the same client, amount and reason count as duplicates,
                // so a withdrawal or a payment of another amount is never blocked.
                var deja = await ctx.Set<OperationCaisseSet>().AsNoTracking()
                    .Where(o => o.ClientSetId == clientId && o.Montant == montant
                        && (int)o.MotifOperationCaisse == (int)motif
                        && (int)o.TypeOperationCaisse == (int)TypeOperationCaisse.Entree
                        && o.Date >= depuis)
                    .AnyAsync();
                if (!deja) return false;

                MessageBox.Show(
                    $"Un versement de {montant:N2} DA vient d'être enregistré pour ce client il y a " +
                    "moins de trois secondes. Il n'a pas été enregistré une seconde fois.\n\n" +
                    "Si vous encaissez réellement deux fois le même montant, patientez quelques " +
                    "secondes avant le second versement.",
                    "Versement déjà enregistré", MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Solde le compte d'un client : encaisse sa dette ou lui rend son avance.
        /// </summary>
        public async Task SolderClientAsync(int clientId, string observation = "",
            decimal montantTpe = 0)
        {
            var client = _clientRepository.GetById(clientId);
            if (client is not null)
            {
                if (client.Solde == 0)
                    throw new InvalidOperationException(
                        "Le client n'a pas de solde à solder.");
                await VerserAsync(client.Solde, clientId,
                    MotifOperationCaisse.SolderCreditClient, observation, montantTpe,
                    autoriserRemboursement: client.Solde < 0);
            }
        }

        /// <summary>
        /// Règle le solde porté par une carte (N° SS).
        /// </summary>
        /// <param name="nSS">Numéro de SS.</param>
        public async Task SolderCarteAsync(string nSS, string observation = "",
            decimal montantTpe = 0)
        {
            var membres = await _clientRepository.GetAllAsync(c => c.NSS == nSS);
            if (membres?.Count > 0)
            {
                // La part TPE se répartit tant qu'il reste du pool de carte ; ce sont les
                // premiers membres qui prennent la carte.
                decimal tpeRestant = montantTpe;
                // Each member is settled by its own VerserAsync, so each one goes through the
                // duplicate check and the session and identity checks separately; a failure
                // partway leaves the earlier members already settled.
                foreach (var membre in membres)
                {
                    if (membre.Solde == 0) continue;
                    // Un crédit se rend au bénéficiaire lui-même : pas de carte dans le pool.
                    var tpePart = membre.Solde > 0 ? Math.Min(tpeRestant, membre.Solde) : 0;
                    await VerserAsync(membre.Solde, membre.Id,
                        MotifOperationCaisse.SolderCreditCarte, observation, tpePart,
                        autoriserRemboursement: membre.Solde < 0);
                    tpeRestant -= tpePart;
                }
            }
        }

        /// <summary>Solde le compte de chaque membre d'une famille.</summary>
        public async Task SolderFamilleAsync(IEnumerable<int> membreIds, string observation = "",
            decimal montantTpe = 0)
        {
            decimal tpeRestant = montantTpe;
            foreach (var id in membreIds)
            {
                var membre = _clientRepository.GetById(id);
                if (membre is null || membre.Solde == 0) continue;
                var tpePart = membre.Solde > 0 ? Math.Min(tpeRestant, membre.Solde) : 0;
                await VerserAsync(membre.Solde, membre.Id,
                    MotifOperationCaisse.SolderCreditFamille, observation, tpePart,
                    autoriserRemboursement: membre.Solde < 0);
                tpeRestant -= tpePart;
            }
        }

        /// <summary>
        /// Encaisse le versement d'une carte (N° SS) : règle d'abord le porteur principal,
        /// puis les crédits des autres membres jusqu'à apurement du montant versé.
        /// </summary>
        /// <param name="clientPrincipalId">
        /// Porteur principal : reçoit, le cas échéant, l'excédent.
        /// </param>
        /// <param name="nSS">Numéro de SS.</param>
        /// <param name="montant">Montant versé ; une valeur nulle ou négative est ignorée.</param>
        /// <returns>Une tâche terminée après la répartition du versement.</returns>
        public async Task VerserCarteAsync(int clientPrincipalId, string nSS, decimal montant,
            decimal montantTpe = 0, string observation = "")
        {
            if (montant <= decimal.Zero)
                return;
            var membres = await _clientRepository.GetAllAsync(c => c.NSS == nSS);
            var cibles = new List<ClientSet>();
            // The principal holder is placed first in the targets so the principal's credit is
            // paid before any other member's. If the principal is not on this card, only the other
            // members with a debt are targets.
            var principal = membres?.FirstOrDefault(c => c.Id == clientPrincipalId);
            if (principal is not null) cibles.Add(principal);
            if (membres is not null)
                cibles.AddRange(membres.Where(c => c.Id != clientPrincipalId && c.Solde > 0));

            decimal reste = montant;
            var tpeReste = montantTpe;
            bool alimente = false;                 // vrai dès le premier mouvement de caisse
            foreach (var cible in cibles)
            {
                if (reste <= 0) break;
                if (cible.Solde <= 0) continue;
                // Each target takes at most its own debt, and the card share follows the cash
                // paid. Example: 100 paid with 30 by card, principal owes 60 and a member owes 70:
                // the principal gets 60 (30 card), the member gets 40 (0 card), and nothing is
                // left over.
                var part = Math.Min(reste, cible.Solde);
                var tpePart = Math.Min(tpeReste, part);
                var motif = cible.Id == clientPrincipalId
                    ? MotifOperationCaisse.VersementSurCreditClient
                    : MotifOperationCaisse.SolderCreditCarte;
                await VerserAsync(part, cible.Id, motif, observation, tpePart);
                alimente = true;
                reste -= part;
                tpeReste -= tpePart;
            }
            if (reste > decimal.Zero)
            {
                // Nothing was settled, so the whole payment would only become an advance; it is
                // refused rather than booked as an unrequested credit.
                if (!alimente)
                {
                    // Aucun crédit à régler : on ne crée ni mouvement de caisse ni solde indu.
                    MessageBox.Show(
                        $"Cette carte ne présente plus aucun solde à régler : le versement de " +
                        $"{montant:N2} DA n'a pas été enregistré.\n\n" +
                        "Si le client verse une avance, passez par « Crédits clients ».",
                        "Rien à régler sur cette carte", MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
                // Reliquat après apurement : versé au client principal.
                var beneficiaire = principal?.Id ?? clientPrincipalId;
                // Any card share not yet used goes with the leftover, bounded by the leftover
                // itself.
                var tpeExcedent = Math.Min(tpeReste, reste);
                verserSansControleDoublon = true;
                try
                {
                    await VerserAsync(reste, beneficiaire,
                        MotifOperationCaisse.VersementSurCreditClient, observation, tpeExcedent);
                }
                finally
                {
                    verserSansControleDoublon = false;
                }
            }
        }

        // ── Choix de la saisie (Affiner / Annuler) ───────────────────────────
        /// <summary>
        /// Type d'opération choisi pour la saisie en cours : entrée, sortie ou annulation.
        /// </summary>
        public ObservableCollection<ChoixSaisieCaisse> ChoixSaisie { get; }

        private ChoixSaisieCaisse? choixSaisieCourant;
        /// <summary>
        /// Sélection courante. Basculer vers une annulation charge la liste des opérations
        /// annulables ; chaque autre choix vide cet état.
        /// </summary>
        public ChoixSaisieCaisse? ChoixSaisieCourant
        {
            get => choixSaisieCourant;
            set
            {
                // Setting the same value again does nothing, so the list of cancellable operations
                // is not reloaded for no reason.
                if (value == null || !SetProperty(ref choixSaisieCourant, value)) return;
                // Une annulation ne change pas le type de la saisie en cours.
                if (!value.EstAnnulation && Entity != null)
                    Entity.TypeOperationCaisse = value.Type;
                RaisePropertyChanged(nameof(EstModeAnnulation));
                // The load is not awaited: the list fills in later on the UI thread, and any error
                // is ignored there.
                if (value.EstAnnulation) _ = ChargerOperationsAnnulablesAsync();
                else ViderAnnulation();
            }
        }

        /// <summary>
        /// Une annulation est en cours de saisie.
        /// </summary>
        public bool EstModeAnnulation => choixSaisieCourant?.EstAnnulation == true;

        public ObservableCollection<OperationAnnulable> OperationsAnnulables { get; }

        private OperationAnnulable? operationAAnnuler;
        /// <summary>
        /// Opération (de la session ouverte) proposée à l'annulation.
        /// </summary>
        public OperationAnnulable OperationAAnnuler
        {
            get => operationAAnnuler;
            set
            {
                // The Cancel command can only run once an operation is selected, so its state is
                // refreshed on each change.
                if (SetProperty(ref operationAAnnuler, value))
                    AnnulerOperationCommand?.RaiseCanExecuteChanged();
            }
        }

        private string raisonAnnulation;
        /// <summary>
        /// Raison saisie par l'utilisateur, reprise sur le mouvement d'annulation.
        /// </summary>
        public string RaisonAnnulation
        {
            get => raisonAnnulation;
            set => SetProperty(ref raisonAnnulation, value);
        }

        public AppCommand AnnulerOperationCommand { get; private set; }

        private void InitialiserAnnulation()
        {
            AnnulerOperationCommand = new AppCommand(
                async () => await AnnulerOperationAsync(OperationAAnnuler?.Id ?? 0, RaisonAnnulation),
                () => OperationAAnnuler != null)
            {
                Caption = "Annuler l'opération",
                ToolTip = "Enregistre l'opération inverse, à la même heure et dans la même session",
                Resource = RessourceAnnulation,
                Action = ActionAnnulation
            };
            // Built once here so the choice list is never empty; the handler below only rebuilds
            // it when the right to cancel has changed.
            ReconstruireChoixSaisie();
            // Droits modifiés ailleurs : on recolle la liste, quitte à retomber sur
            // l'alimentation si le droit d'annuler venait d'être retiré.
            void surDroitsModifies(object sender, EventArgs e)
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.Invoke(ReconstruireChoixSaisie);
                else ReconstruireChoixSaisie();
            }
            // A weak handler, so the service does not keep this view model alive.
            if (_annulation != null)
                WeakEventManager<AnnulationOperationCaisseService, EventArgs>.AddHandler(
                    _annulation, nameof(AnnulationOperationCaisseService.DroitsModifies), surDroitsModifies);
            // Annulation faite ailleurs : on recharge la liste et les totaux.
            var container = ContainerLocator.Container;
            if (container is not null)
            {
                var eventAggregator = container.Resolve<Prism.Events.IEventAggregator>();
                eventAggregator.GetEvent<OperationCaisseAnnuleeEvent>().Subscribe(_ =>
                {
                    RafraichirApresAnnulation();
                });
            }
            // Passage en création : le choix suit le type de la nouvelle saisie.
            PropertyChanged += (_, e) =>
            {
                // A new entry realigns the choice with its type, which also leaves cancel mode.
                if (e.PropertyName == nameof(Entity) && Entity != null && Entity.Id == 0)
                    ChoixSaisieCourant = ChoixSaisieCaisse.PourType(Entity.TypeOperationCaisse);
            };
        }

        /// <summary>
        /// Vrai si aucun service d'annulation n'est fourni ou s'il autorise l'annulation.
        /// </summary>
        private bool PeutAnnuler() => _annulation == null || _annulation.PeutAnnuler();

        private void RafraichirApresAnnulation()
        {
            RefreshCommand.Execute();
            _ = RafraichirTotauxAsync();
            if (EstModeAnnulation)
                _ = ChargerOperationsAnnulablesAsync();
        }

        /// <summary>
        /// Aligne la liste des saisies proposées sur le droit d'annuler.
        /// </summary>
        private void ReconstruireChoixSaisie()
        {
            var peutAnnuler = PeutAnnuler();
            // Rebuild only when the presence of Annulation disagrees with the current right.
            if (ChoixSaisie.Count > 0 && ChoixSaisie.Contains(ChoixSaisieCaisse.Annulation) == peutAnnuler)
                return; // rien à recoller
            var actuel = choixSaisieCourant;
            ChoixSaisie.Clear();
            ChoixSaisie.Add(ChoixSaisieCaisse.Alimentation);
            ChoixSaisie.Add(ChoixSaisieCaisse.Retrait);
            if (peutAnnuler) ChoixSaisie.Add(ChoixSaisieCaisse.Annulation);
            // The selection is kept when it is still offered; otherwise it falls back to
            // Alimentation.
            ChoixSaisieCourant = ChoixSaisie.Contains(actuel) ? actuel : ChoixSaisieCaisse.Alimentation;
        }

        /// <summary>
        /// Vide les champs liés à l'annulation.
        /// </summary>
        private void ViderAnnulation()
        {
            OperationsAnnulables.Clear();
            OperationAAnnuler = null;
            RaisonAnnulation = null;
        }

        /// <summary>
        /// Charge les opérations encore annulables de la session ouverte, avec colonne
        /// Client.
        /// </summary>
        public async Task ChargerOperationsAnnulablesAsync()
        {
            var session = PrincipalViewModel.SessionCaisse;
            if (session is null) { ViderAnnulation(); return; }
            try
            {
                await using var ctx = _dbFactory();
                var lignes = await ctx.Set<OperationCaisseSet>().AsNoTracking()
                    .Where(o => o.SessionSetId == session.Id
                        && !o.Annulations.Any() && o.OperationAnnuleeId == null)
                    .Select(o => new
                    {
                        o.Id, o.Date, o.Montant, o.MontantTPE,
                        o.TypeOperationCaisse, o.MotifOperationCaisse, o.Observation,
                        Client = o.ClientSet != null ? o.ClientSet.Prenom + " " + o.ClientSet.Nom : null,
                        o.SortieId, o.EntreesAchatClientSetId
                    })
                    .OrderBy(o => o.Date)
                    .ToListAsync();
                // The query runs off the UI thread; the bound collections are changed only through
                // the dispatcher.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    OperationsAnnulables.Clear();
                    OperationAAnnuler = null;
                    foreach (var o in lignes)
                    {
                        OperationsAnnulables.Add(new OperationAnnulable
                        {
                            Id = o.Id,
                            Date = o.Date,
                            Montant = o.Montant,
                            MontantTPE = o.MontantTPE,
                            Client = o.Client?.Trim(),
                            Observation = o.Observation,
                            Document = AnnulationOperationCaisse.Document(o.SortieId, o.EntreesAchatClientSetId),
                            Libelle = LibelleOperationCaisse.Pour(
                                o.TypeOperationCaisse, o.MotifOperationCaisse, o.Montant,
                                !string.IsNullOrWhiteSpace(o.Client), o.SortieId.HasValue, false, false)
                        });
                    }
                });
            }
            catch { /* liste indicative : une erreur de base ne doit pas bloquer la saisie */ }
        }

        /// <summary>
        /// Annule une opération en enregistrant l'opération inverse.
        /// </summary>
        /// <returns>True si l'annulation a été effectuée.</returns>
        public async Task<bool> AnnulerOperationAsync(int operationId, string raison = null)
        {
            if (_annulation == null) return false;
            var ok = await _annulation.AnnulerAsync(operationId, raison);
            if (ok)
                // Le choix revient à l'alimentation.
                ChoixSaisieCourant = ChoixSaisieCaisse.Alimentation;
            return ok;
        }

        private void BeforeValiderNouveauHandler(object sender, EventArgs e)
        {
            // Assumes a session is open; ValiderIPKableAction checked this before the save for new
            // entries.
            Entity.SessionSetId = PrincipalViewModel.SessionCaisse.Id;
            NommerLeMotifDUneSaisieManuelle();
        }

        /// <summary>
        /// Une saisie faite sur le tiroir sans motif désigné (ni client, ni sortie, ni
        /// entrée d'achat) reçoit sa nature selon le sens : alimentation ou retrait.
        /// </summary>
        private void NommerLeMotifDUneSaisieManuelle()
        {
            if (Entity.MotifOperationCaisse != default(MotifOperationCaisse)) return;
            // Lines that come from a client, a stock exit or a purchase entry keep no reason here:
            // only true drawer entries get one.
            if (Entity.ClientSetId is not null || Entity.SortieId is not null || Entity.EntreesAchatClientSetId is not null) return;
            Entity.MotifOperationCaisse = Entity.TypeOperationCaisse == TypeOperationCaisse.Entree
                ? MotifOperationCaisse.AlimentationCaisse
                : MotifOperationCaisse.RetraitCaisse;
        }
    }
}
