using Prism.Ioc;
using DalvoNo.Modules.Taches.Ecran;
using DalvoNo.Modules.Taches.Poste;

namespace DalvoNo.Modules.Taches;

public partial class TachesModule
{
    /// <summary>
    /// L'écran des tâches de l'officine (navigation) et le service des tâches du poste, unique :
    /// OnInitialized le démarre, la pastille et la fenêtre « Mes tâches » le partagent.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<TachesOfficineView, TachesOfficineViewModel>();
        containerRegistry.RegisterSingleton<TachesPosteService>();
    }
}
