/*
 * Handles CHIFA sales as a SortieEntityViewModel over sale and line entities. The constructor
 * wires the line view model: returns are enabled, and bulk or single line removal asks for
 * confirmation first. Each totals update runs the base recalculation and then refreshes the
 * entity's business aggregates from the projected lines. A change to TotalRemise also raises
 * InputRequested.
 */
using System;
using System.ComponentModel;
using System.Linq;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Modules.Clients;
using DalvoNo.Modules.Sorties;
using DalvoNo.Models;


namespace DalvoNo.Modules.CHIFA.Importation
{
  public class VenteChifaViewModel : SortieEntityViewModel<SortieVenteChifaSet, LigneSortieChifaSet>
  {
    #region events
    /// <summary>
    /// Raised only from OnEntityPropertyChanged, with the original sender and arguments. Having no
    /// subscriber is fine.
    /// </summary>
    public event EventHandler? InputRequested;
    #endregion
    
    #region props
    public FactureChifaViewModel FactureChifaViewModel { get; }
    #endregion
    
    #region fields
    protected readonly ClientsRepository _clientsRepository;
    #endregion
    
    #region ctor
    /// <summary>
    /// The line view model is passed third; the base receives null for its fourth argument.
    /// </summary>
    public VenteChifaViewModel
    (
      Repository<SortieVenteChifaSet> repository,
      LigneSortieChifaImportationViewModel ligneSortieViewModel,
      Repository<LigneSortieChifaSet> ligneSortieRepository,
      ClientsRepository clientsRepository,
      FactureChifaViewModel factureChifaViewModel
    )
    : base
    (
      repository,
      ligneSortieRepository, // GetPagedDescAsync != LigneSortieChifa
      ligneSortieViewModel // Recherche multi-critères, Hérité mais pas dans le constructeur
      ,
      null
    )
    {
      // The null base argument leaves the foreign-key cache unset for this view model.
      this.FactureChifaViewModel = factureChifaViewModel;
      this._clientsRepository = clientsRepository;

      // Subscribes to the base class's pre-validation event for new entries.
      base.BeforeValiderNouveau += this.BeforeValiderNouveauHandler;

      // These settings apply to the shared line view model instance, so they affect every view
      // bound to it.
      this.LigneSortieViewModel.HasRetour = true;
      this.LigneSortieViewModel.RemoveAllCommand.WithConfirmation = true;
      this.LigneSortieViewModel.RemoveAllCommand.ConfirmationMsg = "Voulez-vous supprimer tous les lots ?";
      this.LigneSortieViewModel.RemoveLigneSortieCommand.WithConfirmation = true;
      this.LigneSortieViewModel.RemoveLigneSortieCommand.ConfirmationMsg = "Voulez-vous supprimer ce lot ?";
    }
    #endregion

    #region methods
    /// <summary>
    /// Reacts only to TotalRemise. It recalculates totals before raising InputRequested, so
    /// subscribers see the refreshed aggregates.
    /// </summary>
    private void OnEntityPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "TotalRemise")
      {
        this.TotalsUpdateRequestedHandler(sender, e);
        this.InputRequested?.Invoke(sender, e);
      }
    }
    #endregion
    
    /// <summary>
    /// Runs the base totals logic first, then the aggregate refresh. ToList passes
    /// RecalculerAggregatsLignes a fixed snapshot of the projected sale lines; other entity types
    /// are dropped by OfType.
    /// </summary>
    protected override void TotalsUpdateRequestedHandler(object sender, EventArgs e)
    {
      base.TotalsUpdateRequestedHandler(sender, e);

      // Rafraîchit toutes les Méthodes d'Aggrégats 'métiers'
      base.Entity.RecalculerAggregatsLignes
      (
        this.LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>().ToList()
      );
    }

    private void BeforeValiderNouveauHandler(object sender, EventArgs e)
    {
    }
  }
}
