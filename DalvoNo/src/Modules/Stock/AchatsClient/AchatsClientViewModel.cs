/*
 * Master-detail view model for a client purchase entry, built on the generic entry base with
 * LigneEntreesViewModel handling the detail lines. It feeds the client combo from a lazily loaded
 * list of active clients and stamps each new entry with the open cash session just before it is
 * saved. A toolbar command opens the label-import dialog and, when that dialog returns OK, reloads
 * the lines and then recomputes the entry totals. Saving goes through a guard that can refuse a
 * new entry before the base save runs. Exceptions that SessionCloseeGuard recognizes are turned
 * into a warning instead of propagating.
 */
using Prism.Ioc;
using DalvoNo.Core.Abstractions;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Configurations.Postes;
using DalvoNo.Modules.Tresorie.JournalCaisses;
using DalvoNo.Core.Base;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.DataAccess;
using BrinoVan.DomainModels.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using Prism.Events;
using Prism.Services.Dialogs;
using System.Windows.Controls;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Prism.Commands;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.AchatsClient
{
    public class AchatsClientViewModel : EntreeMasterDetailViewModel<EntreesAchatClientSet>
    {
        /// <summary>
        /// Kept only so ImporterVignettesCommand can open its dialog.
        /// </summary>
        private readonly IDialogService _dialogService;

        public IEnumerable<ForeignKeyEntity> Clients
        {
            get
            {
                // The getter asks the loader to load, then returns whatever collection it
                // currently holds. The IsLoaded handler in the constructor re-raises Clients so
                // the combo rebinds once loading completes.
                fkLoader.EnsureLoaded();
                return fkLoader.Collection;
            }
        }

        /// <summary>
        /// Raccourci barre d'outils vers l'import de vignettes de l'entrée
        /// courante ; rafraîchit les lignes et les totaux après validation.
        /// </summary>
        public AppCommand ImporterVignettesCommand
        {
            get
            {
                // Each read of the property builds a new command object, so the Entity it captures
                // is the current one at the moment of binding or reading.
                return new AppCommand(() =>
                {
                    var p = new DialogParameters();
                    p.Add("EntreeId", Entity.Id);
                    // The dialog also receives the flag computed by LigneEntreesViewModel for this
                    // entry.
                    p.Add("PrixHtSuitPrixVente", LigneEntreesViewModel.PrixHtSuitPrixVente(Entity));

                    _dialogService.ShowDialog("ImportVignettesView", p, async result =>
                    {
                        // Lines are refreshed before totals are recomputed, so the totals are
                        // built from the imported rows; cancelling the dialog leaves both
                        // untouched.
                        if (result.Result == ButtonResult.OK)
                        {
                            LigneEntreesViewModel.RefreshCommand.Execute();
                            await LigneEntreesViewModel.RaiseUpdateTotalsOnEntity(Entity);
                        }
                    }, "MessageBoxView");
                });
            }
        }

        /// <summary>
        /// The base constructor receives null as its fourth argument.
        /// </summary>
        public AchatsClientViewModel(Repository<EntreesAchatClientSet> repository,
            LigneEntreesViewModel ligneEntreesViewModel,
            IForeignKeyCacheService foreignKeyCacheService,
            IDialogService dialogService)
            : base(repository, ligneEntreesViewModel, foreignKeyCacheService, null)
        {
            _dialogService = dialogService;

            BeforeValiderNouveau += (s, e) =>
            {
                // Each new purchase is stamped with the cash session open when it is saved, or
                // none when no session is open.
                Entity.SessionSetId = PrincipalViewModel.SessionCaisse?.Id;
            };

            // Combo « Client » : clients actifs, triés par nom.
            fkLoader = ForeignKeyLoaderFactory.CreateActiveFromSource<DalvoNo.Models.ClientSet>(
                _foreignKeyCacheService,
                p => p.Nom,
                iQueriable => iQueriable.OrderBy(p => p.Nom));
            // Only the IsLoaded change is forwarded; other loader property changes are ignored.
            fkLoader.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "IsLoaded")
                    RaisePropertyChanged("Clients");
            };
        }

        protected override async Task ValiderIPKableAction(string[] unchangedProps = null)
        {
            // Only a new entry (Id 0) on an attached workstation has to pass
            // SessionViewModel.EnsureOpen; saving stops silently when it returns false. Edits of
            // existing entries and unattached workstations skip this check.
            if (PosteContext.IsRattache
                && Entity != null && Entity.Id == 0 // nouvelle entrée
                && !Tresorie.JournalCaisses.Sessions.SessionViewModel.EnsureOpen())
            {
                return;
            }
            try
            {
                // The null-forgiving operator only silences nullable analysis; a null array is
                // passed on unchanged.
                await base.ValiderIPKableAction(unchangedProps!);
            }
            catch (Exception ex) when (Tresorie.JournalCaisses.Sessions.SessionCloseeGuard.EstRefusSessionCloturee(ex, out _))
            {
                // Only exceptions matched by EstRefusSessionCloturee are caught here and shown
                // through Avertir; any other exception still propagates to the caller.
                Tresorie.JournalCaisses.Sessions.SessionCloseeGuard.Avertir(ex);
            }
        }
    }
}
