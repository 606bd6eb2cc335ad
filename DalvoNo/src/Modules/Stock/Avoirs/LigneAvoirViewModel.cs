/*
 * View model for the lines of a supplier credit note, where each line points at a stock lot and
 * carries a returned quantity. Setting the parent credit note filters and reloads the lines, and
 * starts an unawaited load of that supplier's returnable lots for the lot picker. Saving a new
 * line first checks lot choice, a positive quantity, a duplicate lot, remaining stock and the
 * lot's bonus settings. Just before the insert, the line's totals are computed by running the lot
 * through LigneEntreeUpdater at the returned quantity. A successful save and a line removal both
 * raise TotalsUpdated so the parent can recompute its totals.
 */
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.DataAccess;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Prism.Commands;
using Prism.Ioc;
using Prism.Events;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DalvoNo.Modules.Stock.Avoirs
{
    /// <summary>
    /// ViewModel d'une ligne d'avoir fournisseur. Une ligne référence un lot
    /// en stock (<see cref="LigneEntreeSets"/>) et porte une quantité renvoyée.
    /// </summary>
    public class LigneAvoirViewModel : EntityViewModel<LigneAvoirSet>
    {
        /// <summary>
        /// Backing field for EntreeAvoirSet; assigning through the property also reloads lines and
        /// lots.
        /// </summary>
        private EntreeAvoirSet entreeAvoirSet;
        /// <summary>
        /// Resolved from the Prism container in the constructor rather than injected; it serves lot
        /// lookups, stock checks and the lot list.
        /// </summary>
        private readonly LigneEntreeRepository _ligneEntreeRepository;
        /// <summary>
        /// Starts null and is assigned only by ChargerLotsAsync.
        /// </summary>
        private IEnumerable<ForeignKeyEntity> ligneEntreeSets;

        /// <summary>
        /// Levé après la validation d'une ligne et après RemoveLigneAsync pour
        /// que l'onglet parent recalcule les totaux.
        /// </summary>
        public event EventHandler TotalsUpdated;

        /// <summary>
        /// L'avoir parent : quand il est posé, les lignes sont filtrées sur lui (et rechargées) et
        /// les lots renvoyables de son fournisseur sont chargés.
        /// </summary>
        public EntreeAvoirSet EntreeAvoirSet
        {
            get => entreeAvoirSet;
            set
            {
                entreeAvoirSet = value;
                // Setting null stores it but keeps the previous filter, lines and lot list as they
                // are.
                if (value == null) return;
                // The Id is copied into a local, so the filter keeps the Id present at assignment
                // even if the object's Id changes later.
                var avoirId = value.Id;
                RefreshPredicate = l => l.EntreeAvoirSetId == avoirId;
                RefreshCommand.Execute();
                // The task is not awaited; ChargerLotsAsync catches its own exceptions.
                _ = ChargerLotsAsync(value.FournisseurId);
            }
        }

        public IEnumerable<ForeignKeyEntity> LigneEntreeSets
        {
            get => ligneEntreeSets;
            set => SetProperty(ref ligneEntreeSets, value);
        }

        public ICommand RemoveLigneCommand { get; }

        public LigneAvoirViewModel(
            Repository<LigneAvoirSet> repository,
            IForeignKeyCacheService foreignKeyCacheService)
            : base(repository, l => l.Id)
        {
            BeforeValiderNouveau += BeforeValiderNouveauHandler;
            AfterValider += AfterValiderHandler;

            _ligneEntreeRepository = ContainerLocator.Current
                .Resolve<LigneEntreeRepository>();

            // The command parameter is the grid row to remove.
            RemoveLigneCommand = new DelegateCommand<LigneAvoirSet>(async la => await RemoveLigneAsync(la));

            // Produit et lot de chaque ligne, montrés par la grille.
            Includs = new[] { "LigneEntreeSet.Produit" };
        }

        /// <summary>
        /// Lots renvoyables du fournisseur de l'avoir ; la liste reste vide tant que la requête
        /// n'a pas abouti.
        /// </summary>
        private async Task ChargerLotsAsync(Guid fournisseurId)
        {
            try
            {
                // The list is replaced only on success; after a failure it keeps its previous
                // value.
                LigneEntreeSets = await _ligneEntreeRepository.GetLotsAvoirEligiblesAsync(fournisseurId);
            }
            catch (Exception ex)
            {
                AfficherErreurLots(ex);
            }
        }

        private static void AfficherErreurLots(Exception ex)
        {
            // The load may finish off the UI thread, so the message box is marshalled back through
            // the dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
                MessageBox.Show("Impossible de charger les lots éligibles : " + ex.Message,
                                "Avoir", MessageBoxButton.OK, MessageBoxImage.Error));
        }

        protected override async Task ValiderIPKableAction(string[] unchangedProps = null)
        {
            // The checks apply only to a new line whose parent credit note is already saved. Edits
            // of existing lines go straight to the base save, as do lines whose parent is unsaved
            // or missing.
            if (Entity is not null && Entity.Id == 0 && EntreeAvoirSet is { Id: > 0 })
            {
                if (Entity.LigneEntreeSetId <= 0)
                {
                    MessageBox.Show("Sélectionnez d'abord un lot.", "Avoir",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (Entity.Qte <= 0)
                {
                    MessageBox.Show("La quantité doit être supérieure à zéro.", "Avoir",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // A lot may appear only once per credit note. For example, if the loaded lines
                // already hold lot 42, a second line for lot 42 is refused.
                if (ProjectedEntities.OfType<LigneAvoirSet>().Any(l => l.LigneEntreeSetId == Entity.LigneEntreeSetId))
                {
                    MessageBox.Show("Ce lot figure déjà dans l'avoir — supprimez la ligne existante pour la corriger.",
                                    "Avoir", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The remaining stock is read from the repository at save time, not taken from the
                // lot list.
                var stockDisponible = await _ligneEntreeRepository
                    .GetStockDisponiblePourAvoirAsync(Entity.LigneEntreeSetId);
                if (Entity.Qte > stockDisponible)
                {
                    // The 0.## format drops trailing zeros, so 12.50 shows as "12.5" and 3 shows
                    // as "3".
                    MessageBox.Show($"Quantité supérieure au stock restant du lot ({stockDisponible:0.##}).",
                                    "Avoir", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The bonus check is skipped when the line's lot navigation property is not
                // loaded.
                var erreurBonus = Entity.LigneEntreeSet is null
                    ? null
                    : BonusDomaine.ErreurLigne(Entity.LigneEntreeSet, true);
                if (erreurBonus is not null)
                {
                    MessageBox.Show(erreurBonus + Environment.NewLine + Environment.NewLine
                                    + "Corrigez d'abord la ligne d'entrée de ce lot.", "Avoir",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            try
            {
                // Any save failure is shown using the innermost exception's message. Execution
                // then continues to the check below, so a failed save is not rethrown.
                await base.ValiderIPKableAction(unchangedProps!);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Enregistrement de la ligne impossible : "
                                + ex.GetBaseException().Message, "Avoir",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Whenever the current line is null afterwards, whether or not the save succeeded, a
            // blank line is started so the form stays editable.
            if (Entity == null)
                NouveauCommand.Execute();
        }

        /// <summary>
        /// Property edits on a line trigger no work here; totals are computed only at insert time
        /// in BeforeValiderNouveauHandler.
        /// </summary>
        public override Task EntityPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Supprime la ligne côté serveur (par Id, si déjà persistée) puis de
        /// la liste projetée. Notifie ensuite l'onglet parent via
        /// <see cref="TotalsUpdated"/> pour recalculer les totaux de l'avoir.
        /// </summary>
        private async Task RemoveLigneAsync(LigneAvoirSet la)
        {
            if (la == null) return;
            try
            {
                // Only persisted lines (Id above 0) are deleted from the repository, using a stub
                // that carries just the Id.
                if (la.Id > 0)
                    await _repository.DeleteAsync(new LigneAvoirSet { Id = la.Id });

                // If the delete throws, this line is never reached, so the list and totals stay
                // unchanged.
                ProjectedEntities.Remove(la);
                TotalsUpdated?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Suppression de la ligne impossible : "
                                + ex.GetBaseException().Message, "Avoir",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AfterValiderHandler(object sender, EventArgs e)
        {
            TotalsUpdated?.Invoke(this, EventArgs.Empty);
        }

        private void BeforeValiderNouveauHandler(object sender, EventArgs e)
        {
            // This handler requires EntreeAvoirSet to be set, since it copies its Id into the new
            // line.
            base.Entity.EntreeAvoirSetId = this.EntreeAvoirSet.Id;
            if (base.Entity.LigneEntreeSetId > 0 && base.Entity.Qte > 0)
            {
                // The handler is synchronous, so the async lookup runs on the thread pool through
                // Task.Run and .Result blocks until it finishes.
                LigneEntreeSet le = Task.Run(() => _ligneEntreeRepository.GetByIdAsync(base.Entity.LigneEntreeSetId)).Result;
                // If the lot is not found, the line's totals keep whatever values they already
                // had.
                if (le != null) ComputeTotalsFromLigneEntree(le, base.Entity.Qte);
            }
        }

        /// <summary>
        /// Mutates the lot object temporarily and restores Qte and ValeurBonus at the end.
        /// </summary>
        private void ComputeTotalsFromLigneEntree(LigneEntreeSet le, decimal qte)
        {
            decimal qteOrig = le.Qte;
            decimal valeurBonusOrig = le.ValeurBonus;

            // A quantity-type bonus is scaled to the returned quantity. For example, with a lot
            // Qte of 10, a ValeurBonus of 2 and 5 units returned, the bonus becomes 2 × 5 / 10 =
            // 1.00. The qteOrig != 0 test avoids dividing by zero.
            if (le.TypeBonus == TypeBonus.UG_Qte && qteOrig != 0)
                le.ValeurBonus = Math.Round(valeurBonusOrig * qte / qteOrig, 2);

            le.Qte = qte;
            // The updater recomputes the lot's totals as if Qte had just been edited, so the
            // totals below reflect the returned quantity.
            LigneEntreeUpdater.Instance.Update(le, nameof(LigneEntreeSet.Qte));

            base.Entity.TotalHt = le.TotalHt;
            base.Entity.TotalTtc = le.TotalTtc;
            base.Entity.TotalPpa = le.TotalPpa;
            base.Entity.TotalTva = le.TotalTva;
            base.Entity.TotalShp = le.TotalShp;
            base.Entity.TotalRemise = le.TotalRemise;
            base.Entity.TotalVente = le.TotalVente;
            base.Entity.TotalMarge = le.TotalMarge;
            base.Entity.TotalMargeReelle = le.TotalMargeReelle;
            base.Entity.TotalMargeTheorique = le.TotalMargeTheorique;
            base.Entity.TotalNet = le.TotalNet;

            // Qte and ValeurBonus are put back on the lot object after the totals have been copied
            // to the line.
            le.Qte = qteOrig;
            le.ValeurBonus = valeurBonusOrig;
        }
    }
}
