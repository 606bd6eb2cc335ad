/*
 * Registers the supplier-receipts module: the journal settings from CreerConfigJournal, the fixed
 * search criteria factory, the journal and entry views for navigation, and five dialogs opened
 * through Prism's dialog service.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Echeances;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Transfert;
using DalvoNo.Modules.Stock.Etiquettes;
using Prism.Ioc;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs;

public partial class EntreeFournisseurModule
{
    /// <summary>
    /// The receipts journal and entry tabs, with the dialogs they open (due date, line transfer,
    /// labels, invoice import and its zoom).
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Passed as a method group, so the settings are built anew on every resolve, and the same
        // method can feed other readers of these settings.
        containerRegistry.Register(typeof(EntreeJournalConfig<EntreeFournisseurSet>), CreerConfigJournal);
        containerRegistry.Register<FixedCriterionDefinitionsFactory<EntreeFournisseurSet>, EntreeFournisseurFixedCriterionDefinitionFactory>();
        containerRegistry.RegisterForNavigation<EntreeFournisseurJournalView, EntreeFournisseurJournalViewModel>();
        containerRegistry.RegisterForNavigation<EntreeFournisseurView, EntreeFournisseurViewModel>();
        // Dialogs are registered under their view type name, which is the name callers pass to the
        // dialog service to open them.
        containerRegistry.RegisterDialog<ModifierEcheanceView, ModifierEcheanceViewModel>();
        containerRegistry.RegisterDialog<TransfertLigneEntreeDialogView, TransfertLigneEntreeDialogViewModel>();
        containerRegistry.RegisterDialog<ImprimerEtiquettesView, ImprimerEtiquettesViewModel>();
        containerRegistry.RegisterDialog<EntreeFournisseurImportView, EntreeFournisseurImportViewModel>();
        containerRegistry.RegisterDialog<ZoomImageView, ZoomImageViewModel>();
    }
}
