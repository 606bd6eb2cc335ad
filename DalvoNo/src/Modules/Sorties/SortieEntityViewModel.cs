/*
 * Generic editor for an outgoing document of type T and its lines of type R, built on
 * EntityViewModel. It is paired with a LigneSortieViewModel whose projected lines drive the header
 * totals and are copied into the entity just before saving. Opening the screen first requires a
 * cash session, then either loads an existing document by its "Id" navigation parameter or starts
 * a new one. Saving runs pre-checks, lets the base class persist, and turns known database
 * refusals into warning boxes. After a new document is saved, rule notifications are sent and the
 * lines are detached from it.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Npgsql;
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Postes;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Modules.Sorties.Ventes.VenteChifa;
using DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

namespace DalvoNo.Modules.Sorties;

public class SortieEntityViewModel<T, R> : EntityViewModel<T>, INavigationAware, ISessionDependent
    where T : SortieBase, new()
    where R : LigneSortieSet, new()
{
    protected readonly Repository<R> _ligneSortieRepository;

    public LigneSortieViewModel<R> LigneSortieViewModel { get; }

    /// <summary>
    /// Handlers are attached here. Dispose later removes the TotalsUpdateRequested subscription.
    /// </summary>
    public SortieEntityViewModel(Repository<T> repository, Repository<R> ligneSortieRepository,
        LigneSortieViewModel<R> ligneSortieViewModel, IForeignKeyCacheService foreignKeyCacheService,
        bool keepEntityForModification = false)
        : base(repository, s => s.Id, keepEntityForModification: keepEntityForModification, foreignKeyCacheService: foreignKeyCacheService)
    {
        _ligneSortieRepository = ligneSortieRepository;
        LigneSortieViewModel = ligneSortieViewModel;
        LigneSortieViewModel.TotalsUpdateRequested += TotalsUpdateRequestedHandler;
        BeforeValider += BeforeValiderHandler;
        AfterValiderNouveau += AfterValiderNouveauHandler;
    }

    /// <summary>
    /// The value comes only from Entity: it is true once the document has a database id, for
    /// example Id 0 (unsaved) gives false and Id 42 gives true. OnNavigatedTo raises the change
    /// notification itself after loading.
    /// </summary>
    public bool IsDetailEnabled
    {
        get
        {
            if (Entity is null) return false;

            return Entity.Id > 0;
        }
        set
        {
            SetProperty(ref isDetailEnabled, value);
        }
    }

    private bool isDetailEnabled;

    /// <summary>
    /// Any change to an entity property recomputes the header totals from the lines.
    /// </summary>
    public override async Task EntityPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
    {
        TotalsUpdateRequestedHandler(sender, e);
    }

    /// <summary>
    /// The checks run in this order, and each one can stop the save: session check, client
    /// normalisation, CHIFA beneficiary confirmation. Only after them does the base save run.
    /// </summary>
    protected override async Task ValiderIPKableAction(string[] unchangedProps = null)
    {
        // This applies only to new documents on an attached workstation. If no session can be
        // opened, the method returns without saving or showing a warning.
        if (PosteContext.IsRattache
            && Entity is not null
            && Entity.Id == 0
            && !SessionViewModel.EnsureOpen())
        {
            return;
        }

        // Client à 0 = « sans client » — null pour respecter l'intégrité référentielle
        if (Entity is SortieVenteSetBase vente && vente.ClientSetId == 0)
        {
            vente.ClientSetId = null;
        }

        // If the user answers No, nothing is saved. Outside a UI the confirmation returns true, so
        // the save goes ahead.
        if (BeneficiaireChifaGuard.BeneficiaireManquant(Entity)
            && !ConfirmerEnregistrement(
                "Bénéficiaire manquant",
                $"Cette vente CHIFA n'a pas de bénéficiaire.\n\n" +
                $"Sans assuré rattaché, elle ne sera facturable à aucune caisse, et les statistiques la compteront sous « organisme inconnu » plutôt qu'en CNAS ou en CASNOS.\n\n" +
                $"Pour l'éviter : sélectionnez l'assuré sur l'écran CHIFA (carte insérée, bénéficiaire chargé), puis enregistrez.\n\n" +
                $"Enregistrer quand même ?"))
        {
            return;
        }

        // DbUpdateConcurrencyException derives from DbUpdateException, so it must be caught first.
        // After it, the filtered DbUpdateException handlers are tried in order, and the first
        // filter that matches handles the error. Exceptions that match no handler propagate.
        try
        {
            await base.ValiderIPKableAction(unchangedProps);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Version plus fraîche que la nôtre.
            ShowValidationWarning("Cet enregistrement a été modifié ou supprimé entre-temps. Fermez puis rouvrez-le depuis le journal pour repartir de la version à jour.");
        }
        catch (DbUpdateException dbEx) when (RefusServeur.EstVenteBloquee(dbEx, out var messageBloque))
        {
            ShowValidationWarning(messageBloque);
        }
        catch (DbUpdateException dbEx) when (SessionCloseeGuard.EstRefusSessionCloturee(dbEx, out _))
        {
            // La session a été cloturée côté serveur pendant
            // l'enregistrement.
            SessionCloseeGuard.Avertir(dbEx);
        }
        catch (DbUpdateException dbEx) when (dbEx.InnerException is PostgresException
            {
                // 23503 is the PostgreSQL foreign_key_violation code.
                SqlState: "23503"
            } pgEx)
        {
            ShowValidationWarning(
                $"Une référence liée à cet enregistrement est introuvable dans la base " +
                $"({DescribeMissingReference(pgEx.ConstraintName)}). " +
                $"Elle a peut-être été supprimée ou n'est pas encore synchronisée sur ce poste. " +
                $"Resélectionnez-la puis réessayez.");
        }
    }

    /// <summary>
    /// Substring checks run in order and the first match wins; for example, a constraint name
    /// containing both "Client" and "Produit" yields "client". Null, empty or unrecognised names
    /// give the generic text.
    /// </summary>
    private static string DescribeMissingReference(string constraintName)
    {
        if (string.IsNullOrEmpty(constraintName)) return "référence manquante";
        if (constraintName.Contains("Client")) return "client";
        if (constraintName.Contains("PharmaciePartenaire")) return "pharmacie partenaire";
        if (constraintName.Contains("Produit")) return "produit";
        if (constraintName.Contains("Depot")) return "dépôt";
        if (constraintName.Contains("Fournisseur")) return "fournisseur";
        return "référence manquante";
    }

    /// <summary>
    /// The message box runs on the UI dispatcher so it can be called from any thread. Only an
    /// explicit Yes returns true.
    /// </summary>
    protected static bool ConfirmerEnregistrement(string titre, string question)
    {
        return Application.Current?.Dispatcher.Invoke(() =>
            MessageBox.Show(question, titre, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            ?? true; // Hors UI (tests) : on ne bloque pas
    }

    /// <summary>
    /// When there is no WPF application, nothing is shown and the call returns quietly.
    /// </summary>
    protected static void ShowValidationWarning(string message)
    {
        Application.Current?.Dispatcher.Invoke(() =>
            MessageBox.Show(message, "Enregistrement impossible",
                MessageBoxButton.OK, MessageBoxImage.Warning));
    }
    /// <summary>
    /// The entity's line collection is replaced with the lines currently projected in the grid, so
    /// the save persists exactly what is on screen. The date is then set: Id 0 takes DateTime.Now,
    /// and an existing document keeps its date.
    /// </summary>
    private void BeforeValiderHandler(object sender, EventArgs e)
    {
        var projectedLigneSortieSet = LigneSortieViewModel.ProjectedEntities.OfType<R>().ToList();

        Entity.LigneSortieSets.Clear();

        foreach (var ligneSortieSet in projectedLigneSortieSet)
        {
            Entity.LigneSortieSets.Add(ligneSortieSet);
        }

        // La date d'une facture nouvelle est fixee au moment de
        // l'enregistrement.
        Entity.Date = DateVente.AuValider(Entity.Id, Entity.Date, DateTime.Now);
    }

    /// <summary>
    /// Whenever Entity is replaced, the lines view model is pointed at the new document.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs args)
    {
        base.OnPropertyChanged(args);

        if (args.PropertyName == nameof(Entity))
        {
            LigneSortieViewModel.SortieSet = Entity;
        }
    }

    /// <summary>
    /// TotalSortie is the sum of the lines' TotalVente and TotalMarge the sum of their
    /// TotalMajoration; for example, lines of 100 and 50 give a total of 150. Nothing happens while
    /// Entity is null.
    /// </summary>
    protected virtual void TotalsUpdateRequestedHandler(object sender, EventArgs e)
    {
        if (Entity != null)
        {
            var ligneSortieSets = LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieSet>().ToList();

            Entity.TotalSortie = ligneSortieSets.Sum(l => l.TotalVente);
            Entity.TotalMarge = ligneSortieSets.Sum(l => l.TotalMajoration);
        }
    }

    /// <summary>
    /// The notification receives the lines before they are detached. Afterwards, the entity's
    /// collection is emptied and each projected line loses its Sortie back-reference.
    /// </summary>
    private void AfterValiderNouveauHandler(object sender, EventArgs e)
    {
        var lignes = LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieSet>().ToList();

        NotifierRegles.PourVenteAsync(Entity, lignes);

        Entity.LigneSortieSets.Clear();

        foreach (var l in LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieSet>())
            l.Sortie = null;
    }

    /// <summary>
    /// Vérifie qu'une session de caisse est ouverte ; sinon ferme les onglets
    /// dépendants d'une session. true si une session est ouverte.
    /// </summary>
    protected bool EnsureSessionOrCloseTab()
    {
        // When a session is already known to the main view model, the method returns true without
        // prompting.
        if (PrincipalViewModel.SessionCaisse is not null)
            return true;

        // If the user does not open a session, closing the session-dependent tabs is queued on the
        // dispatcher instead of run inline, and false is returned.
        if (!SessionViewModel.EnsureOpen())
        {
            Application.Current?.Dispatcher.InvokeAsync(
                () => PrincipalViewModel.Current?.CloseSessionDependentTabs());
            return false;
        }

        return true;
    }

    /// <summary>
    /// Called by Prism on navigation. Without a session, nothing is loaded. With an int "Id", the
    /// document is loaded, the lines are filtered to that document and refreshed, and
    /// IsDetailEnabled is re-announced. Otherwise a new document is started.
    /// </summary>
    public virtual async void OnNavigatedTo(NavigationContext navigationContext)
    {
        if (!EnsureSessionOrCloseTab())
            return;

        if (navigationContext is not null
            && navigationContext.Parameters.TryGetValue("Id", out int id))
        {
            Entity = await _repository.GetByIdAsync(id);
            LigneSortieViewModel.SortieSet = Entity;
            LigneSortieViewModel.RefreshPredicate = l => l.SortieId == id;
            LigneSortieViewModel.RefreshCommand.Execute();
            RaisePropertyChanged(nameof(IsDetailEnabled));
        }
        else
        {
            NouveauCommand.Execute();
        }
    }
    /// <summary>
    /// Returning false makes Prism create a new view instance on each navigation instead of reusing
    /// this one.
    /// </summary>
    public virtual bool IsNavigationTarget(NavigationContext navigationContext) => false;
    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }
    /// <summary>
    /// The lines view model is unsubscribed and disposed before the base class is disposed.
    /// </summary>
    public override void Dispose()
    {
        if (LigneSortieViewModel is not null)
        {
            LigneSortieViewModel.TotalsUpdateRequested -= TotalsUpdateRequestedHandler;
            LigneSortieViewModel.Dispose();
        }
        base.Dispose();
    }
}
