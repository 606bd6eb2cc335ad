using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using DalvoNo.Core.DataAccess;
using DalvoNo.Modules.Produits.Lots;

namespace DalvoNo.Modules.Stock.Inventaires;

using DalvoNo.Core.Base;
using Lots;
using Models;
using DalvoNo.Core.Abstractions;
using Prism.Ioc;
using System.Threading.Tasks;
using System;
using Microsoft.EntityFrameworkCore;

public class InventairesJournalViewModel : EntityJournal<InventairesSet>, IViewModelHeader, IDisposable
{
    public InventairesJournalViewModel(InventaireRepository repository, StockRepository stockRepository)
        : base(repository, i => i.Id, null)
    {
        _stockRepository = stockRepository;
        // Un nouvel inventaire s'ouvre dans sa vue de saisie ; refusé tant qu'un autre est ouvert.
        PrimaryCommand = new AppCommand(reinserer) { Caption = "Nouvel inventaire" };
        OpenInventaireCommand = new DelegateCommand<IPKable>(async e => await UpdateEntreeActionAsync(e));
        // La suppression restitue le stock compté puis recale les lots « comptés ».
        SuppressionCommand = new AppCommand<IPKable<int>>(async e =>
        {
            if (e is not InventairesSet inventaire) return;
            SelectedEntity = inventaire;
            await AfterDeleteHandlerAsync(this, EventArgs.Empty);
            ProjectedEntities.Remove(inventaire);
        })
        {
            Caption = "Supprimer",
            WithConfirmation = true,
            ConfirmationMsg = "Supprimer cet inventaire et rendre au stock les quantités comptées ?",
        };
        SecondaryCommands = new ICommand[] { OpenInventaireCommand, SuppressionCommand, RefreshCommand };
    }

    public ICommand OpenInventaireCommand { get; private set; }
    private readonly StockRepository _stockRepository;

    private async Task AfterDeleteHandlerAsync(object? sender, EventArgs e)
    {
        // 1. Chaque ligne d'inventaire était comptabilisée comme une sortie réelle depuis l'introduction
        //    du module : l'archivage DOIT restituer ces quantités en stock et annuler l'historique.
        //    Sans stockRepository, retour au comportement antérieur (suppression sèche).
        if (_stockRepository != null)
            await ((InventaireRepository)_repository).DeleteAvecRestitutionAsync(s => s.Id == SelectedEntity.Id);
        else
            await _repository.DeleteAsync(SelectedEntity);

        // 2. "Comptes" = INITIALES - BOITES + UNITES. Si un inventaire est attaché à chaque
        //    entrée, IsInventoried reste vrai une fois l'inventaire supprimé et le stock
        //    passé dans "Comptés" ne peut jamais en sortir.
        await ((InventaireRepository)_repository).ResynchroniserIsInventoriedAsync();
    }

    private async Task<IPKable?> NouveauInventaireActionAsync()
    {
        // Si le dernier incentaire n'est pas cloturé, on ne peut pas en créer un nouveau
        var anyUncloturedInventaires = await _repository.AnyAsync(i => i.DateCloture == null);
        if (anyUncloturedInventaires)
        {
            MessageBox.Show("Il y a un inventaire non encore clôturé");
            return null;
        }

        // No inventory is created while another one is still open, so at most one inventory has a
        // null DateCloture at any time.
        var inventairesSet = await _repository.AddAsync(new InventairesSet
        {
            DateOuverture = DateTime.Now
        });
        // The new inventory is added to the journal grid only when the repository returned an
        // entity; on null the grid is left as it was and null is passed back.
        if (inventairesSet != null)
            ProjectedEntities.Add(inventairesSet);
        return inventairesSet;
    }

    /// <summary>
    /// async void so it can run as a fire-and-forget handler; an exception thrown after the first
    /// await is not caught by any caller.
    /// </summary>
    private async void reinserer() 
    {
        var result = await NouveauInventaireActionAsync();
        // The entry update runs only when a new inventory was actually opened, never when the
        // open-inventory check refused it.
        if (result != null)
           await UpdateEntreeActionAsync(result);
    }

    /// <summary>
    /// async void wrapper so the async handler fits an EventHandler signature; the delete and
    /// resync order is kept inside AfterDeleteHandlerAsync.
    /// </summary>
    private async void AfterDeleteHandler(object? s, EventArgs e)
    {
        await this.AfterDeleteHandlerAsync(s, e);
    }
}
