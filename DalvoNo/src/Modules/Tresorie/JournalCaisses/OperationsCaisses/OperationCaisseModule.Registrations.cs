using Prism.Ioc;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;

public partial class OperationCaisseModule
{
    /// <summary>
    /// Journal des opérations de caisse (navigation) ; le modèle de saisie est injecté dans les
    /// fiches clients, le crédit et le journal des sessions ; le service d'annulation est unique.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<JournalOperationsCaisseView, JournalOperationsCaisseViewModel>();
        containerRegistry.Register<OperationsCaisseViewModel>();
        containerRegistry.RegisterSingleton<AnnulationOperationCaisseService>();
    }
}
