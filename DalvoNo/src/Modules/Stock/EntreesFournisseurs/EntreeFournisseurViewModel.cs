/*
 * Edits supplier entries in a master–detail screen whose supplier list loads on demand. Whenever
 * the entity changes or the list finishes loading, the current entry's supplier is added to the
 * list if it is missing. Changing the supplier reorders the detail line columns and recomputes the
 * due date, while changing the entry date only recomputes the due date. Before an unsaved entry is
 * saved, FactureEnDouble asks a database function whether the invoice is already recorded and
 * blocks the save with its message.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using NpgsqlTypes;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Stock.Cloture;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Models;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Windows;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs
{
    public class EntreeFournisseurViewModel : EntreeMasterDetailViewModel<EntreeFournisseurSet>, INavigationAware
    {
        /// <summary>
        /// Fills its collection on the first EnsureLoaded; the handler set in the constructor
        /// reacts to its IsLoaded change.
        /// </summary>
        private CollectionLazyLoader<ObservableCollection<ForeignKeyEntity<Guid>>, ForeignKeyEntity<Guid>> _fournisseursLoader;

        public IEnumerable<ForeignKeyEntity<Guid>> Fournisseurs
        {
            get
            {
                // The getter starts loading and returns the collection as it stands; the IsLoaded
                // handler raises Fournisseurs again once loading finishes.
                _fournisseursLoader.EnsureLoaded();
                return _fournisseursLoader.Collection;
            }
        }

        private readonly EntreeFournisseurRepository _entreeFournisseurRepository;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Holds proposal state across date and supplier edits, and is reset on every change of
        /// Entity.
        /// </summary>
        private readonly EcheanceAutomatique _echeanceAuto = new();

        public EntreeFournisseurViewModel(EntreeFournisseurRepository repository,
             LigneEntreesViewModel ligneEntreesViewModel,
             IForeignKeyCacheService foreignKeyCacheService,
                      IDialogService dialogService)
             : base(repository, ligneEntreesViewModel, foreignKeyCacheService, null)
        {
            _entreeFournisseurRepository = repository;
            _dialogService = dialogService;
            // Chargé à la demande (voir EnsureLoaded dans le OnPropertyChanged ci-dessous).
            _fournisseursLoader = ForeignKeyLoaderFactory.CreateActiveFromSource<FournisseurSet, Guid>(_foreignKeyCacheService, p => p.Nom, iQueriable => iQueriable.OrderBy(p => p.Nom));
            _fournisseursLoader.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(_fournisseursLoader.IsLoaded))
                {
                    RaisePropertyChanged(nameof(Fournisseurs));
                    // EnsureSelectedFournisseurPresent returns early while the list is not loaded,
                    // so it is called again here.
                    EnsureSelectedFournisseurPresent();
                }
            };

            // After a new entry is validated, focus moves to the designation in the lines view.
            AfterValiderNouveau += (s, e) => LigneEntreesViewModel.FocusDesignation();
        }

        /// <summary>
        /// Une nouvelle entrée dont la facture est déjà enregistrée est refusée avant la sauvegarde.
        /// </summary>
        protected async override Task ValiderIPKableAction(string[]? unchangedProps = null)
        {
            // Id 0 marks an entry not yet saved, and only such entries are checked; a non-null
            // message from RefusAsync cancels the save.
            if (Entity?.Id == 0 &&
                await FactureEnDouble.RefusAsync(Entity) is { } probleme)
            {
                _dialogService.ShowError(probleme, FactureEnDouble.Titre);
                return;
            }

            await base.ValiderIPKableAction(unchangedProps);
        }

        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs args)
        {
            base.OnPropertyChanged(args);
            if (args.PropertyName == nameof(Entity))
            {
                _fournisseursLoader.EnsureLoaded();   // pas d'await : la notification re-notifie Fournisseurs une fois chargé
                // Covers the case where the list was already loaded, so no IsLoaded notification
                // will follow.
                EnsureSelectedFournisseurPresent();
                var fournisseurId = Entity?.FournisseurId ?? Guid.Empty;
                // Guid.Empty means no supplier is set yet, so no column order is applied.
                if (fournisseurId != Guid.Empty)
                    LigneEntreesViewModel.ApplyFournisseurColumnOrderAsync(fournisseurId);

                // Nouvelle entité : aucune date d'échéance encore proposée.
                _echeanceAuto.Reinitialiser();
            }
        }
        public async override Task EntityPropertyChangedHandler(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            await base.EntityPropertyChangedHandler(sender, e);
            // The due-date delay is read per supplier, so a supplier change recomputes the due
            // date as well as the column order.
            if (e.PropertyName == nameof(EntreeFournisseurSet.FournisseurId))
            {
                await LigneEntreesViewModel.ApplyFournisseurColumnOrderAsync(Entity?.FournisseurId ?? Guid.Empty);
                await AppliquerEcheanceAutomatiqueAsync();
            }
            else if (e.PropertyName == nameof(EntreeFournisseurSet.DateEntree))
                await AppliquerEcheanceAutomatiqueAsync();
        }

        /// <summary>
        /// Date d'échéance déduite de la date d'entrée et du délai du fournisseur.
        /// </summary>
        private async Task AppliquerEcheanceAutomatiqueAsync()
        {
            // Entity is captured before the await so the result can be checked against the entry
            // still shown.
            var entree = Entity;
            if (entree == null) return;

            var jours = await _entreeFournisseurRepository.GetDelaiEcheanceJoursAsync(entree.FournisseurId);
            // If another entry was loaded during the lookup, the delay belongs to the old one and
            // nothing is written.
            if (!ReferenceEquals(entree, Entity)) return;

            // Sans proposition, la date en place est conservée : la propriété ne s'efface pas.
            var proposee = _echeanceAuto.Proposer(entree.Echeance, entree.DateEntree, jours);
            if (proposee.HasValue)
                entree.Echeance = proposee;
        }

        /// <summary>
        /// Ajoute le fournisseur de l'entrée en tête de liste s'il ne figure pas parmi ceux chargés.
        /// </summary>
        private async void EnsureSelectedFournisseurPresent()
        {
            // Before loading finishes, the IsLoaded handler will call this method again.
            if (!_fournisseursLoader.IsLoaded) return;
            var id = Entity?.FournisseurId ?? Guid.Empty;
            if (id == Guid.Empty) return;
            var collection = _fournisseursLoader.Collection;
            if (collection.Any(f => f.Id == id)) return;

            var item = await _foreignKeyCacheService.GetLookupItemAsync<FournisseurSet, Guid>(p => p.Nom, id);
            if (item == null) return;
            // The collection is bound to the UI, so it is modified on the dispatcher thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Checked again because this method runs from both the loader handler and
                // OnPropertyChanged. Two calls can pass the first check before either one inserts.
                if (collection.All(f => f.Id != id))
                    collection.Insert(0, item);
            });
        }
    }

    /// <summary>
    /// Détection d'une facture déjà enregistrée, vérifiée par la base.
    /// </summary>
    public static class FactureEnDouble
    {
        public const string Titre = "Facture déjà enregistrée";

        /// <summary>
        /// Returns the refusal message, or null to let the save go ahead. Null is returned for a
        /// null entry, a financial remittance entry or any failure of the check.
        /// </summary>
        public static async Task<string?> RefusAsync(EntreeFournisseurSet entree)
        {
            if (entree is null || entree.IsRemiseFinanciere) return null;

            try
            {
                await using var db = new AppDbContext();
                // The EF context's connection is reused as a raw Npgsql connection and opened
                // explicitly before the command runs.
                var connexion = (NpgsqlConnection)db.Database.GetDbConnection();
                await connexion.OpenAsync();

                await using var commande = new NpgsqlCommand(
                    "SELECT dalvono_facture_en_double(@fournisseur, @numero, 0)", connexion);
                commande.Parameters.Add("fournisseur", NpgsqlDbType.Uuid).Value = entree.FournisseurId;
                // A missing number is sent as SQL NULL.
                commande.Parameters.Add("numero", NpgsqlDbType.Text).Value = (object?)entree.Numero ?? DBNull.Value;

                var resultat = await commande.ExecuteScalarAsync();
                // A NULL result comes back as DBNull, which the cast turns into null, meaning no
                // refusal.
                return resultat as string;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
