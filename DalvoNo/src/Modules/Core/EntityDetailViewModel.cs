/*
 * Two view models let the user edit an entry header of type T together with its lines, which are
 * held in a shared LigneEntreesViewModel. A new header is saved first; each new line is then
 * stamped with the header's Id, and the line list is filtered on that Id. When the line view model
 * reports new totals, the header recomputes its own totals from the lines. EntityDetailViewModel
 * then saves the header, while EntreeMasterDetailViewModel saves it on each of its property
 * changes once it has an Id. Both check with EntreePinSession before validating, and navigating
 * with an int "Id" parameter loads that header.
 */
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Regions;
using Prism.Services.Dialogs;
using DalvoNo.Core.Base;
using DalvoNo.Core.Searching;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Stock.LigneEntrees;
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace DalvoNo.Modules.Core
{
    public class EntityDetailViewModel<T> : EntityViewModel<T>, INavigationAware
        where T : EntreeSet, new()
    {
        /// <summary>
        /// Kept per view model instance, so a header cleared once stays cleared for this screen
        /// only.
        /// </summary>
        private readonly EntreePinSession _pin;
        private readonly EnregistrementAutomatique _enregistrementAuto;

        public LigneEntreesViewModel LigneEntreesViewModel { get; set; }

        /// <summary>Saisie d'une entrée et de ses lignes : les lignes suivent l'entête et en recalculent les totaux.</summary>
        public EntityDetailViewModel(Repository<T> repository, LigneEntreesViewModel ligneEntreesViewModel)
            : base(repository, e => e.Id, keepEntityForModification: true)
        {
            _pin = new EntreePinSession();
            _enregistrementAuto = new EnregistrementAutomatique(EchecEnregistrement.Avertir);
            LigneEntreesViewModel = ligneEntreesViewModel;
            // Handlers are attached in the constructor and never detached, so the line view model
            // keeps this instance reachable for as long as it lives.
            AfterValiderNouveau += AfterValiderNouveauHandler;
            LigneEntreesViewModel.BeforeValiderNouveau += BeforeValiderNouveauHandler;
            LigneEntreesViewModel.TotalsUpdated += OnTotalsUpdated;
            PropertyChanged += OnViewModelPropertyChanged;
        }

        public bool IsDetailEnabled
        {
            get
            {
                // A null Entity makes the lifted comparison false, as does an unsaved header with
                // Id 0, so lines can only be edited once the header exists in the database.
                return Entity?.Id > 0;
            }
        }

        protected override async Task ValiderIPKableAction(string[] unchangedProps = null)
        {
            // A refused check returns before anything is saved. An unsaved header passes 0, so the
            // gate is asked every time.
            if (!await _pin.AutoriserAsync(Entity?.Id ?? 0)) return;
            await base.ValiderIPKableAction(unchangedProps);
            // Records the Id the save just produced, so later validations of the same header are
            // not asked again.
            _pin.MemoriserApresCreation(Entity?.Id ?? 0);
        }

        private void AfterValiderNouveauHandler(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(IsDetailEnabled));
            // The lambda captures this and reads Entity.Id each time it runs, so the filter
            // follows whichever header is current.
            LigneEntreesViewModel.RefreshPredicate = l => l.EntreeId == Entity.Id;
        }

        private void BeforeValiderNouveauHandler(object sender, EventArgs e)
        {
            // Before a new line is saved it is tied to the header, so it passes the EntreeId
            // filter set above.
            LigneEntreesViewModel.Entity.EntreeId = Entity.Id;
        }

        private async Task TotalsUpdatedHandler(object sender, EventArgs e)
        {
            // Totals are rebuilt from every loaded line rather than adjusted, then the header is
            // written back through the auto-save wrapper, which receives the header Id or 0.
            Entity.UpdateTotals(LigneEntreesViewModel.Entities);
            await _enregistrementAuto.TenterAsync(() => _repository.UpdateAsync(Entity), Entity?.Id ?? 0);
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning false makes Prism create a fresh instance on each navigation instead of
            // reusing this one.
            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (navigationContext != null && navigationContext.Parameters.TryGetValue("Id", out int id))
            {
                var entity = _repository.GetById(id);
                // When RefuserEdition rejects the loaded entity, the screen falls back to a blank
                // new entry rather than showing it.
                if (Stock.Cloture.ActionsClotureEntree.RefuserEdition(entity))
                {
                    NouveauCommand.Execute();
                    return;
                }
                Entity = entity;
            }
            else
            {
                NouveauCommand.Execute();
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            // Base disposal runs first, then the injected line view model is disposed here as
            // well.
            LigneEntreesViewModel?.Dispose();
        }

        /// <summary>
        /// An event handler must return void; any exception from the awaited task is not returned
        /// to whatever raised TotalsUpdated.
        /// </summary>
        private async void OnTotalsUpdated(object s, EventArgs e)
        {
            await TotalsUpdatedHandler(s, e);
        }

        private void OnViewModelPropertyChanged(object s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Entity")
            {
                // Each time the header changes, including to null or an unsaved one, the line view
                // model is given the new header.
                LigneEntreesViewModel.EntreeSet = Entity;
            }
            // Lines are only reloaded for a saved header, and doing so also refreshes
            // IsDetailEnabled.
            if (e.PropertyName == "Entity" && Entity != null && Entity.Id > 0)
            {
                LigneEntreesViewModel.RefreshPredicate = l => l.EntreeId == Entity.Id;
                LigneEntreesViewModel.RefreshCommand.Execute();
                RaisePropertyChanged(nameof(IsDetailEnabled));
            }
        }
    }

    public class EntreeMasterDetailViewModel<T> : EntityViewModel<T>, INavigationAware
        where T : EntreeSet, new()
    {
        private readonly EntreePinSession _pin;
        private readonly EnregistrementAutomatique _enregistrementAuto;

        public LigneEntreesViewModel LigneEntreesViewModel { get; set; }

        /// <summary>Saisie d'une entrée et de ses lignes, enregistrée au fil de l'eau une fois l'entête créé.</summary>
        public EntreeMasterDetailViewModel(Repository<T> repository, LigneEntreesViewModel ligneEntreesViewModel,
            IForeignKeyCacheService foreignKeyCacheService = null, SearchViewModel<T> searchViewModel = null)
            : base(repository, e => e.Id, keepEntityForModification: true, foreignKeyCacheService: foreignKeyCacheService, searchViewModel: searchViewModel)
        {
            _pin = new EntreePinSession();
            _enregistrementAuto = new EnregistrementAutomatique(EchecEnregistrement.Avertir);
            LigneEntreesViewModel = ligneEntreesViewModel;
            AfterValiderNouveau += AfterValiderNouveauHandler;
            LigneEntreesViewModel.BeforeValiderNouveau += BeforeValiderNouveauHandler;
            LigneEntreesViewModel.TotalsUpdated += OnTotalsUpdated;
        }

        public bool IsDetailEnabled
        {
            get
            {
                return Entity?.Id > 0;
            }
        }

        /// <summary>
        /// A new two-item array is built on every read, limiting the choice to Facture and BL.
        /// </summary>
        public System.Collections.Generic.IEnumerable<TypeEntree> TypesEntree => new[]
        {
             TypeEntree.Facture,
             TypeEntree.BL
        };

        protected override async Task ValiderIPKableAction(string[] unchangedProps = null)
        {
            if (!await _pin.AutoriserAsync(Entity?.Id ?? 0)) return;
            // A failed save skips MemoriserApresCreation, so the next attempt on a new header asks
            // again.
            try
            {
                await base.ValiderIPKableAction(unchangedProps);
                _pin.MemoriserApresCreation(Entity?.Id ?? 0);
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
            {
                // A concurrency conflict only shows a warning; the entity on screen is left as it
                // was.
                EchecEnregistrement.Avertir("Cet enregistrement a été modifié ou supprimé entre-temps. Fermez puis rouvrez-le depuis le journal pour repartir de la version à jour.");
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateException ex) when
                ((ex.InnerException as Npgsql.PostgresException)?.SqlState == "23503")
            {
                EchecEnregistrement.Avertir(EchecEnregistrement.ReferenceManquante(((Npgsql.PostgresException)ex.InnerException).ConstraintName));
            }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            base.OnPropertyChanged(args);
            if (args.PropertyName == "Entity")
            {
                if (Entity?.Id > 0)
                {
                    // Unlike EntityDetailViewModel, the lines are refreshed here before EntreeSet
                    // is reassigned below.
                    LigneEntreesViewModel.RefreshPredicate = l => l.EntreeId == Entity.Id;
                    LigneEntreesViewModel.RefreshCommand.Execute();
                    RaisePropertyChanged(nameof(IsDetailEnabled));
                }
            }
            if (args.PropertyName == "Entity")
            {
                LigneEntreesViewModel.EntreeSet = Entity;
            }
        }

        public override async Task EntityPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            await base.EntityPropertyChangedHandler(sender, e);
            // The Id passed to the auto-save wrapper is taken from the sender if it is a T,
            // otherwise from Entity, and is 0 if neither is set.
            await _enregistrementAuto.TenterAsync(async () =>
            {
                // Only headers that already exist are updated, so edits to a new header stay in
                // memory until validation.
                if (sender is T entree && entree.Id > 0) await _repository.UpdateAsync(entree);
                // These three discount properties change the totals, so the line view model
                // recomputes them on the header; this runs even when the header is unsaved.
                if (e.PropertyName == "IsRemiseGlobal" || e.PropertyName == "TotalRemiseGlobal" || e.PropertyName == "IsRistourneDeduite")
                {
                    await LigneEntreesViewModel.RaiseUpdateTotalsOnEntity(Entity);
                }
            }, (sender as T)?.Id ?? Entity?.Id ?? 0);
        }

        private async Task TotalsUpdatedHandler(object sender, EventArgs e)
        {
            // Recomputation runs on a thread-pool thread, and the header is not saved afterwards
            // here.
            await Task.Run(() =>
            {
                if (Entity == null) return;
                // If the sender is not a sequence of LigneEntreeSet, the as cast passes null to
                // UpdateTotals.
                Entity.UpdateTotals(sender as System.Collections.Generic.IEnumerable<LigneEntreeSet>);
            });
        }

        private void BeforeValiderNouveauHandler(object sender, EventArgs e)
        {
            LigneEntreesViewModel.Entity.EntreeId = Entity.Id;
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (navigationContext != null && navigationContext.Parameters.TryGetValue("Id", out int id))
            {
                var entity = _repository.GetById(id);
                if (Stock.Cloture.ActionsClotureEntree.RefuserEdition(entity))
                {
                    NouveauCommand.Execute();
                    return;
                }
                // The header is opened through UpdateCommand rather than by assigning Entity
                // directly.
                UpdateCommand.Execute(entity);
            }
            else
            {
                NouveauCommand.Execute();
            }
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }

        public override void Dispose()
        {
            base.Dispose();
            // No null check here, unlike EntityDetailViewModel, because the constructor always
            // subscribes to this instance.
            LigneEntreesViewModel.Dispose();
        }

        private async void OnTotalsUpdated(object s, EventArgs e)
        {
            await TotalsUpdatedHandler(s, e);
        }

        private void AfterValiderNouveauHandler(object s, EventArgs e)
        {
            // Only IsDetailEnabled is refreshed after the first save; the line filter is set when
            // Entity changes.
            RaisePropertyChanged(nameof(IsDetailEnabled));
        }
    }

    internal static class EntreePinGate
    {
        /// <summary>
        /// Resolved on first use and then shared by every caller in the process.
        /// </summary>
        private static ICriticalActionGate _gate;

        public static async Task<bool> RequireCreationAsync()
        {
            try
            {
                if (_gate == null)
                {
                    _gate = ContainerLocator.Container.Resolve<ICriticalActionGate>();
                }
            }
            catch
            {
                // If the gate cannot be resolved the action is denied; only resolution errors are
                // caught, not errors from RequireAsync.
                return false;
            }
            return await _gate.RequireAsync(null, null);
        }
    }

    internal sealed class EntreePinSession
    {
        /// <summary>
        /// -1 matches no header Id, so the first check on any saved header always asks the gate.
        /// </summary>
        private int _enteteAutorise = -1;

        public async Task<bool> AutoriserAsync(int enteteId)
        {
            // For example, a new header (0) is checked every time; once saved as 42 and
            // remembered, checking 42 returns true at once, while opening 57 asks again and then
            // remembers 57 in place of 42.
            if (enteteId == 0) return await EntreePinGate.RequireCreationAsync();
            if (_enteteAutorise == enteteId) return true;
            if (!await EntreePinGate.RequireCreationAsync()) return false;
            _enteteAutorise = enteteId;
            return true;
        }

        public void MemoriserApresCreation(int enteteId)
        {
            // Ids of 0 or less are ignored, so a save that produced no Id leaves the remembered
            // header unchanged.
            if (enteteId > 0) _enteteAutorise = enteteId;
        }
    }
}
