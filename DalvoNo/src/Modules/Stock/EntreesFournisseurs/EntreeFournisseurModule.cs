/*
 * Supplies the module's settings for the supplier receipts journal: its initialization step does
 * nothing, and a static builder returns the titles, icons and view names as an untyped object.
 */
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs;

public partial class EntreeFournisseurModule : IModule
{
    /// <summary>
    /// The body is empty, so no work runs once the module is initialized.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
    }

    /// <summary>
    /// This builds the journal configuration: titles, icons and the names of the journal and
    /// receipt views.
    /// </summary>
    private static object CreerConfigJournal()
    {
        // The journal view name and icon paths match those used by the journal's own sidebar
        // command, which navigates to "EntreeFournisseurJournalView" in TabRegion; changing one
        // without the other splits them apart.
        return new EntreeJournalConfig<EntreeFournisseurSet>
        {
            Title = "Entrées fournisseurs",
            AppCommandTitle = "Entrées fournisseurs",
            NouvelleEntreeCommandCaption = "Entrée",
            AppCommandIcon1Path = "pack://application:,,,/Ressources/Icons/EntreesFournisseursSidebar1.png",
            AppCommandIcon2Path = "pack://application:,,,/Ressources/Icons/EntreesFournisseursSidebar2.png",
            IconParentCommand = "pack://application:,,,/Ressources/Icons/EntreesFournisseursSidebar1.png",
            EntreeJournalViewName = "EntreeFournisseurJournalView",
            EntreeViewName = "EntreeFournisseurView"
        };
    }
}
