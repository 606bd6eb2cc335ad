using DalvoNo.Modules.Lots;
using DalvoNo.Modules.Produits.Lots.AjustementLot;
using DalvoNo.Modules.Produits.Lots.ModifierLigne;
using DalvoNo.Modules.Stock.TransfertsInterdepots;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using Prism.Ioc;

namespace DalvoNo.Modules.Produits.Lots;

public partial class StockModule
{
    /// <summary>
    /// The lots tab, and the two dialogs it opens on a lot (adjust the quantity, edit the entry line);
    /// also the transfers between depots (journal and entry screen), which have no module of their own.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.Register<FixedCriterionDefinitionsFactory<StockSet>, StockFixedCriterionDefinitionsFactory>();
        containerRegistry.RegisterForNavigation<StockView, StockViewModel>();
        containerRegistry.RegisterDialog<AjusterQteLotView, AjusterQteLotViewModel>();
        containerRegistry.RegisterDialog<ModifierLigneEntreeView, ModifierLigneEntreeViewModel>();
        containerRegistry.RegisterForNavigation<TransfertInterdepotView, TransfertInterdepotViewModel>();
        containerRegistry.Register<FixedCriterionDefinitionsFactory<TransfertInterdepotSet>, TransfertInterdepotFixedCriterionDefinitionsFactory>();
        containerRegistry.RegisterForNavigation<TransfertInterdepotJournalView, TransfertInterdepotJournalViewModel>();
    }
}
