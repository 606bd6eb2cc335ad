/*
 * Drives the edit screen for one EntreeAvoirSet on top of EntityViewModel, with a child
 * LigneAvoirViewModel for its lines. Navigation loads the record named by the "Id" parameter, or
 * starts a new one when there is none or editing is refused, and then hands Entity to the lines
 * view model. Saving first requires a supplier, then the PIN session's consent, and then the base
 * save. After a save, the lines view model is resynced and IsDetailEnabled is re-raised. When the
 * lines report new totals, the header totals are summed again and written straight to the
 * repository, but only for records that already have an Id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using FluentValidation;
using Prism.Commands;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs;
using DalvoNo.Modules.Core;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Avoirs
{
    public class AvoirEntityVieModel : EntityViewModel<EntreeAvoirSet>, INavigationAware
    {
        private readonly FournisseursRepository _fournisseursRepository;
        public LigneAvoirViewModel LigneAvoirViewModel { get; }
        /// <summary>
        /// Stays false for a new record (Id 0) and for a null entity, so line details unlock only
        /// once the record has been saved and given an Id.
        /// </summary>
        public bool IsDetailEnabled => Entity != null && Entity.Id > 0;

        /// <summary>
        /// Fournisseurs actifs. Si l'avoir porte déjà un fournisseur retiré (désactivation),
        /// il est ajouté à la liste pour rester affichable.
        /// </summary>
        public IEnumerable<DalvoNo.Core.ForeignKeys.ForeignKeyEntity<Guid>> Fournisseurs
        {
            get
            {
                var actifs = _fournisseursRepository.ActiveFournisseurs;
                var fid = Entity?.FournisseurId ?? Guid.Empty;
                // Runs only when the current supplier is set and is not among the active
                // suppliers; otherwise the active list is returned as is.
                if (fid != Guid.Empty && !actifs.Any(f => f.Id == fid))
                {
                    var courant = _fournisseursRepository.Fournisseurs.FirstOrDefault(f => f.Id == fid);
                    // If the supplier is not found in the full list either, only the active
                    // suppliers come back.
                    if (courant != null) return actifs.Concat(new[] { courant });
                }
                return actifs;
            }
        }
        public IEnumerable<TypeEntree> TypesEntree =>
            new List<TypeEntree> { TypeEntree.Facture, TypeEntree.BL };

        /// <summary>
        /// One session object serves the whole life of this view model: it is asked before every
        /// save and told the resulting Id after each successful one.
        /// </summary>
        private readonly EntreePinSession _pin = new EntreePinSession();

        public AvoirEntityVieModel(Repository<EntreeAvoirSet> repository, LigneAvoirViewModel ligneAvoirViewModel, FournisseursRepository fournisseursRepository)
            : base(repository, e => e.Id, keepEntityForModification: true)
        {
            LigneAvoirViewModel = ligneAvoirViewModel;
            _fournisseursRepository= fournisseursRepository;
            AfterValider += AfterValiderHandler;
            // 👇 Pour que le Total TTC remonte au premier AddLine().
            LigneAvoirViewModel.TotalsUpdated += TotalsUpdatedHandler;

            // ↳ Quand Entity change, on rafraîchit la collection.
            PropertyChanged += (s, e) =>
            {
                // The Fournisseurs getter reads Entity.FournisseurId, so loading a different
                // record must re-raise it.
                if (e.PropertyName == nameof(Entity)) RaisePropertyChanged(nameof(Fournisseurs));
            };
        }

        /// <summary>
        /// This is an async void event handler, so exceptions must be caught inside it; only
        /// UpdateAsync is guarded.
        /// </summary>
        private async void TotalsUpdatedHandler(object sender, EventArgs e)
        {
            // Avoir non encore créé : pas de SUIVI à mettre à jour (totaux recalculés à la validation).
            if (Entity == null || Entity.Id <= 0) return;
            // ⬇️ Recalcul EXPLICITE des totaux (somme des lignes).
            var lines = LigneAvoirViewModel.ProjectedEntities.OfType<LigneAvoirSet>().ToList();

            Entity.TotalHt = lines.Sum(l => l.TotalHt);
            Entity.TotalTtc = lines.Sum(l => l.TotalTtc);
            Entity.TotalPpa = lines.Sum(l => l.TotalPpa);
            Entity.TotalTva = lines.Sum(l => l.TotalTva);
            Entity.TotalShp = lines.Sum(l => l.TotalShp);
            Entity.TotalRemise = lines.Sum(l => l.TotalRemise);
            Entity.TotalVente = lines.Sum(l => l.TotalVente);
            Entity.TotalMarge = lines.Sum(l => l.TotalMarge);
            Entity.TotalMargeReelle = lines.Sum(l => l.TotalMargeReelle);
            Entity.TotalMargeTheorique = lines.Sum(l => l.TotalMargeTheorique);
            // With a global discount, TotalTtc 120 and TotalRemiseGlobal 20 give TotalNet 100;
            // without one, TotalNet equals TotalTtc.
            Entity.TotalNet = Entity.IsRemiseGlobal ? Entity.TotalTtc - Entity.TotalRemiseGlobal : Entity.TotalTtc;

            // If the update fails, the new totals stay on the in-memory Entity even though they
            // were not saved.
            try { await _repository.UpdateAsync(Entity); }
            catch (Exception ex)
            {
                MessageBox.Show($"Mise à jour des totaux de l'avoir impossible : {ex.GetBaseException().Message}",
                    "Avoir", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AfterValiderHandler(object sender, EventArgs e)
        {
            // The save may have just assigned an Id, so the lines view model is given the same
            // entity instance again.
            LigneAvoirViewModel.EntreeAvoirSet = Entity; // synchronisation explicite
            RaisePropertyChanged(nameof(IsDetailEnabled));
        }

        protected override async Task ValiderIPKableAction(string[]? unchangedProps = null)
        {
            // A null Entity skips this check and reaches the PIN check with Id 0.
            if (Entity != null && Entity.FournisseurId == Guid.Empty)
            {
                MessageBox.Show("Sélectionnez d'abord un fournisseur.", "Avoir", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!await _pin.AutoriserAsync(Entity?.Id ?? 0)) return; // avoir clôturé + PIN refusé
            try { await base.ValiderIPKableAction(unchangedProps); }
            catch (Exception ex)
            {
                MessageBox.Show($"Enregistrement de l'avoir impossible : {ex.GetBaseException().Message}",
                    "Avoir", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Reached only when the base save did not throw, so the Id passed here is the one the
            // save produced.
            _pin.MemoriserApresCreation(Entity?.Id ?? 0);
        }
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The parameter must be stored as an int for TryGetValue to match, so "Id" with
            // another type falls through to a new record.
            if (navigationContext?.Parameters.TryGetValue("Id", out int id) == true)
            {
                var a = await _repository.GetByIdAsync(id);
                if (DalvoNo.Modules.Stock.Cloture.ActionsClotureEntree.RefuserEdition(a))
                    NouveauCommand.Execute(); // édition interdite (avoir clôturé)
                else
                { Entity = a; RaisePropertyChanged(nameof(IsDetailEnabled)); }
            }
            else
            {
                NouveauCommand.Execute();
            }
            // Runs on every path, so the lines always follow whichever entity ended up current.
            LigneAvoirViewModel.EntreeAvoirSet = Entity;
        }

        /// <summary>
        /// Returning false makes Prism create a new view instance for each navigation instead of
        /// reusing this one.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => false;

        /// <summary>
        /// Appelé lors de la navigation hors de la vue.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
    }
}
