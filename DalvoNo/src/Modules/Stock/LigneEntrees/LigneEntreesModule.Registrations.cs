using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.LigneEntrees.ImportVignettes;
using Prism.Ioc;

namespace DalvoNo.Modules.Stock.LigneEntrees;

public partial class LigneEntreesModule
{
    /// <summary>
    /// The vignette import dialog opened from the entry screens, and the line search criteria.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.Register<FixedCriterionDefinitionsFactory<LigneEntreeSet>, LigneEntreesFixedCriterionDefinitionsFactory>();
        containerRegistry.RegisterDialog<ImportVignettesView, ImportVignettesViewModel>();
    }
}
