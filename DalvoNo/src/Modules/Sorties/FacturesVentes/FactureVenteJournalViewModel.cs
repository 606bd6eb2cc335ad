/*
 * Drives the sales invoice journal tab. The base entity view model loads FactureVenteSet rows
 * through a projector into journal entities, newest first, while a search view model built from
 * the fixed criteria filters them. Each new search predicate recomputes the journal totals against
 * that same filter. Selecting a row fetches the full invoice and rebuilds its printable lines, and
 * the open command navigates to the single invoice view with its id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Messaging;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Principal;
using DalvoNo.Ressources.UserControls;

namespace DalvoNo.Modules.Sorties.FacturesVentes;

/// <summary>
/// ViewModel du journal des factures de vente. Affiche la liste des factures
/// émises, leurs totaux et, à la sélection, les lignes de chaque facture.
/// </summary>
[SecureResource("FacturesVente")]
public class FactureVenteJournalViewModel : EntityViewModel<FactureVenteSet>, IViewModelHeader, IJournalTotaux
{
    private readonly FactureVenteRepository _factureRepo;
    private readonly Func<AppDbContext> _dbFactory;
    private readonly SearchViewModel<FactureVenteSet> _searchVm;
    private IEnumerable<ICommand>? _secondaryCommands;

    /// <summary>Totaux du journal — recalculés sur le filtre global.</summary>
    public ObservableCollection<JournalTotal> JournalTotaux { get; } = new();

    /// <summary>
    /// Sums three amounts over the invoices matching the current search predicate, then replaces
    /// the contents of JournalTotaux with the results. "Total à payer" adds TTC and stamp per
    /// invoice, the same formula the projector uses for TotalAPayer.
    /// </summary>
    private async Task RafraichirTotauxAsync()
    {
        // When the current role hides these totals, the method returns early and the collection
        // keeps whatever it already held.
        if (!Employes.Roles.TotauxMasques.Visibles("TotauxSorties")) return;
        var totaux = await JournalTotauxCalculateur.SommesAsync<FactureVenteSet>(
            _dbFactory, _searchVm?.GeneratedLinqPredicate,
            ("Total HT", f => f.MontantHT),
            ("TVA", f => f.MontantTVA),
            ("Total à payer", f => f.MontantTTC + f.MontantTimbre));
        // The await may resume off the UI thread, so the bound collection is cleared and refilled
        // through the dispatcher.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            JournalTotaux.Clear();
            foreach (var t in totaux) JournalTotaux.Add(t);
        });
    }

    // IViewModelHeader
    public string IconParentCommand => "pack://application:,,,/Ressources/Icons/FacturesVenteSidebar1.png";
    public string Title => "Factures de vente";
    public ICommand PrimaryCommand => null;
    /// <summary>
    /// Created on first access and then reused; refresh is the only secondary action.
    /// </summary>
    public IEnumerable<ICommand> SecondaryCommands => _secondaryCommands ??= new[] { RefreshCommand };

    /// <summary>Ouvre la facture de vente sélectionnée.</summary>
    public ICommand OuvrirCommand { get; }

    /// <summary>
    /// Builds the search view model from the same db factory and the fixed criteria, then chains to
    /// the private constructor. That lets one instance be passed to the base class and also kept in
    /// _searchVm.
    /// </summary>
    public FactureVenteJournalViewModel(FactureVenteRepository factureRepo, Func<AppDbContext> dbFactory)
        : this(factureRepo, dbFactory,
            new SearchViewModel<FactureVenteSet>(dbFactory, new FactureVenteFixedCriterionDefinitionsFactory()))
    {
    }

    private FactureVenteJournalViewModel(FactureVenteRepository factureRepo, Func<AppDbContext> dbFactory,
        SearchViewModel<FactureVenteSet> searchVm)
        : base(factureRepo, f => f.Id, searchViewModel: searchVm)
    {
        _factureRepo = factureRepo;
        _dbFactory = dbFactory;
        _searchVm = searchVm;
        // Each predicate the search panel generates triggers a totals recount through
        // OnSearchChanged.
        _searchVm.LinqPredicateGenerated += OnSearchChanged;
        OuvrirCommand = new DelegateCommand<FactureVenteJournalEntity>(OuvrirFacture);
        // Row selection goes through SelectEntity, so lines are loaded before the entity is
        // displayed.
        DisplayEntity = new DelegateCommand<FactureVenteJournalEntity>(SelectEntity);
        // Initial sort: most recent invoice date first.
        RefreshOrder = "DateFacture desc";
        // Flattens each invoice into a journal row. Employe becomes "Nom Prenom", or null when no
        // employee is linked. TotalAPayer is TTC plus stamp, e.g. 1190.00 + 10.00 = 1200.00.
        // Lignes stays empty here.
        CurrentProjector = f => new FactureVenteJournalEntity
        {
            Id = f.Id,
            NumeroFacture = f.NumeroFacture,
            DateFacture = f.DateFacture,
            NomClient = f.NomClient,
            Employe = f.Employe != null ? f.Employe.Nom + " " + f.Employe.Prenom : null,
            NIFClient = f.NIFClient,
            NISClient = f.NISClient,
            MontantExonere = f.MontantExonere,
            MontantHT = f.MontantHT,
            MontantTVA = f.MontantTVA,
            MontantTTC = f.MontantTTC,
            MontantTimbre = f.MontantTimbre,
            TotalAPayer = f.MontantTTC + f.MontantTimbre,
            ModeReglement = f.ModeReglement,
            NumeroCheque = f.NumeroCheque,
            BanqueCheque = f.BanqueCheque,
            IsImprimee = f.IsImprimee,
            DateImpression = f.DateImpression,
            SortieVenteLibreId = f.SortieVenteLibreId,
        };
        // Loads the first list during construction. The totals task is started without being
        // awaited, so construction does not wait for the sums.
        RefreshCommand.Execute();
        _ = RafraichirTotauxAsync();
    }

    /// <summary>
    /// A null selection is ignored and leaves DisplayedEntity unchanged. Otherwise the full invoice
    /// is fetched and, if it has a linked SortieVenteLibre, Lignes is rebuilt in this order: sale
    /// lines, service lines, then preparations.
    /// </summary>
    private async Task SelectEntityAsync(FactureVenteJournalEntity entity)
    {
        if (entity == null) return;

        // Charge les lignes de la SortieVenteLibre associée
        var full = await _factureRepo.GetByIdFullAsync(entity.Id);

        var sv = full?.SortieVenteLibre;
        // With no full invoice or no linked sale, the existing lines are kept and the entity is
        // still displayed.
        if (sv != null)
        {
            // Cleared first, so reselecting the same row does not duplicate its lines.
            entity.Lignes.Clear();
            // Return lines (IsRetour) are left out; a missing product name falls back to
            // "Produit".
            foreach (var ligne in sv.LigneSortieSets.Where(l => !l.IsRetour))
            {
                entity.Lignes.Add(new FactureVenteLignePrint
                {
                    Designation = ligne.LigneEntreesSet?.Produit?.NomCommercial ?? "Produit",
                    Qte = ligne.Qte,
                    PrixUnitaire = ligne.PrixVente,
                    Total = ligne.TotalVente
                });
            }
            // Service lines copy their own quantity, price and total. Each preparation after them
            // counts as quantity 1 at its amount, labelled by barcode or "Préparation #id".
            foreach (var svc in sv.LigneServices)
                entity.Lignes.Add(new FactureVenteLignePrint
                {
                    Designation = svc.Nom,
                    Qte = svc.Quantite,
                    PrixUnitaire = svc.PrixUnitaire,
                    Total = svc.Total
                });
            // Préparations
            foreach (var prep in sv.LignesPreparation)
                entity.Lignes.Add(new FactureVenteLignePrint
                {
                    Designation = prep.Preparation?.CodeBarre ?? $"Préparation #{prep.PreparationId}",
                    Qte = 1m,
                    PrixUnitaire = prep.Montant,
                    Total = prep.Montant
                });
        }
        DisplayedEntity = entity;
    }

    private void OnSearchChanged(object sender, EventArgs e)
    {
        // The returned task is not awaited, so the handler returns at once.
        RafraichirTotauxAsync();
    }

    /// <summary>
    /// async void adapter that lets DelegateCommand run the asynchronous selection.
    /// </summary>
    private async void SelectEntity(FactureVenteJournalEntity entity)
    {
        await SelectEntityAsync(entity);
    }

    /// <summary>
    /// Ignores null; otherwise opens the invoice view in the tab region, passing the invoice id
    /// under "FactureId".
    /// </summary>
    private static void OuvrirFacture(FactureVenteJournalEntity entity)
    {
        if (entity == null) return;

        var parameters = new NavigationParameters
        {
            { "FactureId", entity.Id }
        };
        PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "FactureVenteView", parameters);
    }
}
