/*
 * Shows a journal of CHIFA pharmacy sales and lets the user delete a sale or put a signed sale
 * back into instance. The constructor sets the filter, sort order and row projection before it
 * starts the first refresh, so the first load already uses them. Each row is a flat
 * SortieVenteChifaSetJournalEntity. Consulting a row points one shared line view model at that
 * sale. Delete and put-back call the repository first and remove the row on the UI thread only
 * when the call succeeds. If the call fails, the row stays and a warning is shown.
 */
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using Prism.Commands;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Importation;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Modules.Principal;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Sorties.Ventes.VenteChifa
{
    /// <summary>
    /// The secure-resource key "JournalVenteChifa" is the same string passed to the critical action
    /// gate in RemettreEnInstanceAction.
    /// </summary>
    [SecureResource("JournalVenteChifa")]
    /// <summary>
    /// ViewModel du journal des ventes CHIFA.
    /// Affiche les sorties enregistrées via la page de vente pharmacie classique,
    /// dont le référentiel client est CHIFA.
    /// </summary>
    public class JournalVenteChifaViewModel : EntityViewModel<SortieVenteChifaSet>, IViewModelHeader
    {
        /// <summary>
        /// There is a single line view model for the whole journal. Each consultation overwrites
        /// its filter, so every consulted row ends up referring to this same instance.
        /// </summary>
        private readonly LigneSortieChifaImportationViewModel _ligneSortieViewModel;
        private readonly SortieVenteChifaRepository _chifaRepository;
        /// <summary>
        /// The field is nullable, and the put-back action runs its confirmation only when a gate is
        /// present.
        /// </summary>
        private readonly ICriticalActionGate? _gate;

        private IEnumerable<ICommand>? _secondaryCommands;
        public string IconParentCommand => "pack://application:,,,/Ressources/Icons/SortiesSidebar1.png";
        public string Title => "Ventes Chifa";
        public ICommand? PrimaryCommand => null;
        /// <summary>
        /// The array is built on first access and then reused, so the header always gets the same
        /// command list.
        /// </summary>
        public IEnumerable<ICommand> SecondaryCommands => _secondaryCommands ??= [RefreshCommand];

        /// <summary>
        /// The sidebar entry is static, so it exists before any instance of this view model. Its
        /// action only asks for navigation to the view.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new(async () =>
        {
            await AppCommandAction();
        })
        {
            Caption = "Ventes CHIFA",
            ToolTip = "Ouvre le journal des ventes remboursées par la carte CHIFA",
            Icon1Path = @"pack://application:,,,/Ressources/Icons/ConventionsSidebar1.png",
            Icon2Path = @"pack://application:,,,/Ressources/Icons/ConventionsSidebar2.png"
        };

        public AppCommand<IPKable<int>> SupprimerVenteCommand { get; }
        public AppCommand<IPKable<int>> RemettreEnInstanceCommand { get; }

        public JournalVenteChifaViewModel(SortieVenteChifaRepository chifaRepository,
            LigneSortieChifaImportationViewModel ligneSortieViewModel, ICriticalActionGate criticalActionGate)
            : base(chifaRepository, s => s.Id)
        {
            _chifaRepository = chifaRepository;
            _ligneSortieViewModel = ligneSortieViewModel;
            _gate = criticalActionGate;
            // Both commands receive the clicked row as IPKable<int>. Only its Id goes to the
            // repository, and the same object reference is later removed from ProjectedEntities.
            SupprimerVenteCommand = new AppCommand<IPKable<int>>(async p => await SupprimerVenteAction(p))
            { Caption = "Supprimer" };
            RemettreEnInstanceCommand = new AppCommand<IPKable<int>>(async p => await RemettreEnInstanceAction(p))
            { Caption = "Remettre en instance" };
            DisplayEntity = new DelegateCommand<SortieVenteChifaSetJournalEntity>(ConsultEntityAction);
            // Pending instances have their own journal; settled ones are sales like the others.
            RefreshPredicate = s => !s.IsInstance || s.IsInstanceReglee;
            RefreshOrder = "Date desc";
            // When no employee is linked, Employe shows "Admin". A missing client, session or till
            // leaves the matching text null. Session is the session Id turned into text.
            CurrentProjector = s => new SortieVenteChifaSetJournalEntity
            {
                Id = s.Id,
                ClientSetId = s.ClientSetId,
                Client = s.ClientSet != null ? s.ClientSet.Nom + " " + s.ClientSet.Prenom : null,
                Employe = s.EmployeSet != null ? s.EmployeSet.Nom + " " + s.EmployeSet.Prenom : "Admin",
                Date = s.Date,
                TotalRemise = s.TotalRemise,
                TotalTrAssure = s.TotalTrAssure,
                TotalNet = s.TotalNet,
                Caisse = s.SessionSet != null && s.SessionSet.PosteSet != null ? s.SessionSet.PosteSet.NomCaisse : null,
                Session = s.SessionSet != null ? s.SessionSet.Id.ToString() : null,
                NSS = s.ClientSet != null ? s.ClientSet.NSS : null,
                Rang = s.ClientSet != null ? s.ClientSet.Rang : null,
                CreeParAffichage = s.CreatedByEmploye != null ? s.CreatedByEmploye.Nom + " " + s.CreatedByEmploye.Prenom : null,
                CreatedAt = s.CreatedAt,
                ModifieParAffichage = s.LastModifiedByEmploye != null ? s.LastModifiedByEmploye.Nom + " " + s.LastModifiedByEmploye.Prenom : null,
                LastModifiedAt = s.LastModifiedAt,
                NumeroFacture = s.NumeroFacture,
                DateSignature = s.DateSignature,
                EtaitInstance = s.IsInstance,
                ReliquatDeSortieId = s.ReliquatDeSortieId,
            };
            // This first refresh runs only after the predicate, order and projector above are set.
            RefreshCommand.Execute();
        }

        private async Task SupprimerVenteAction(IPKable<int> projectedEntity)
        {
            // A null parameter does nothing.
            if (projectedEntity is null) return;
            try
            {
                // The row is removed only after the delete call completes. If it throws, control
                // goes to the catch and the grid keeps the row.
                await _chifaRepository.SupprimerVenteChifaAsync(projectedEntity.Id);
                // The removal is marshalled to the UI dispatcher because ProjectedEntities is a
                // bound collection and this code runs after an await.
                Application.Current.Dispatcher.Invoke(() => ProjectedEntities.Remove(projectedEntity));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Impossible de supprimer cette vente CHIFA :\n{ex.Message}",
                    "Suppression impossible", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Inverse la signature d'une vente déjà signée (retour des cartes CHIFA),
        /// pour reprendre la vente et émettre une facture rectificative.
        /// </summary>
        private async Task RemettreEnInstanceAction(IPKable<int> projectedEntity)
        {
            if (projectedEntity is null) return;

            // When a gate exists and RequireAsync returns false, the action stops before the
            // repository is called.
            if (_gate is not null && !await _gate.RequireAsync("JournalVenteChifa", "RemettreEnInstance"))
                return;

            try
            {
                // The repository returns the former invoice number. A null or blank value selects
                // the shorter message below.
                var ancienNumero = await _chifaRepository.RemettreEnInstanceAsync(projectedEntity.Id);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The row leaves this journal, and the message is shown on the same dispatcher
                    // call.
                    ProjectedEntities.Remove(projectedEntity);
                    MessageBox.Show(string.IsNullOrWhiteSpace(ancienNumero)
                            ? "Vente remise en instance."
                            : $"Facture N° {ancienNumero} annulée : la vente est remise en instance.",
                        "Remise en instance", MessageBoxButton.OK, MessageBoxImage.Information);
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Impossible de remettre cette vente en instance :\n{ex.Message}",
                    "Remise en instance impossible", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The call runs on the UI dispatcher. When SessionViewModel.EnsureOpen returns false,
        /// nothing is navigated.
        /// </summary>
        private static async Task AppCommandAction() => await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            if (!SessionViewModel.EnsureOpen())
                return;
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "JournalVenteChifaView");
        });

        private void ConsultEntityAction(SortieVenteChifaSetJournalEntity displayedSortieVente)
        {
            if (displayedSortieVente is null) return;
            // The predicate captures the row's Id. With Id 42, only lines whose SortieId is 42 are
            // loaded into the shared view model.
            _ligneSortieViewModel.RefreshPredicate = l => l.SortieId == displayedSortieVente.Id;
            _ligneSortieViewModel.RefreshCommand.Execute();
            // The shared view model is attached to the row before DisplayedEntity is set, so the
            // detail pane receives a row whose lines are already requested.
            displayedSortieVente.LigneSortieViewModel = _ligneSortieViewModel;
            DisplayedEntity = displayedSortieVente;
        }
    }

    /// <summary>
    /// Extension de l'entité SortieVenteChifaSet utilisée uniquement par le ViewModel du journal.
    /// </summary>
    internal class SortieVenteChifaSetJournalEntity : IPKable<int>
    {
        public int Id { get; set; }
        public int? ClientSetId { get; set; }
        public string? Client { get; set; }
        public string? Employe { get; set; }
        public DateTime Date { get; set; }
        public decimal TotalRemise { get; set; }
        public decimal TotalTrAssure { get; set; }
        public decimal TotalNet { get; set; }
        public string? Caisse { get; set; }
        public string? Session { get; set; }
        public string? NSS { get; set; }
        public string? Rang { get; set; }
        public string? CreeParAffichage { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? ModifieParAffichage { get; set; }
        public DateTime? LastModifiedAt { get; set; }
        public string? NumeroFacture { get; set; }
        public DateTime? DateSignature { get; set; }
        public bool EtaitInstance { get; set; }
        public int? ReliquatDeSortieId { get; set; }
        public LigneSortieChifaImportationViewModel? LigneSortieViewModel { get; set; }

        /// <summary>
        /// Provenance de la vente, pour repérer d'un coup d'œil les signatures retardées.
        /// « Instance · N j » = enregistrée en instance puis signée N jours plus tard.
        /// </summary>
        public string Origine => EtaitInstance
            ? "Instance" + (DateSignature is { } signee ? " · " + JoursEnInstance(CreatedAt, signee) : "")
            : "Directe";

        /// <summary>
        /// Only calendar dates are compared, not hours. A sale entered late one evening and signed
        /// early two days later gives "2 j", even though less than 48 hours passed. A difference of
        /// zero or less gives "même jour".
        /// </summary>
        static string JoursEnInstance(DateTime saisie, DateTime signee)
        {
            // Taking .Date of both values drops the time of day, so Days counts whole calendar
            // days.
            int jours = (signee.Date - saisie.Date).Days;
            return jours > 0 ? $"{jours} j" : "même jour";
        }
    }
}
