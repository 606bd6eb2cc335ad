using Prism.Ioc;
using DalvoNo.Modules.Employes.Conges;
using DalvoNo.Modules.Employes.EmploiDuTemps;
using DalvoNo.Modules.Employes.FichesPaie;
using DalvoNo.Modules.Employes.Roles;
using DalvoNo.Modules.Employes.Services;

namespace DalvoNo.Modules.Employes;

public partial class EmployesModule
{
    /// <summary>
    /// Écrans RH et sécurité (navigation), dialogues PIN et confirmation de sortie, services
    /// des rôles et des horaires. Les services d'authentification s'inscrivent par
    /// <see cref="IContainerRegisteryExtentions.AddUserAuthenticationServices"/>.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<EmployeView, EmployeViewModel>();
        containerRegistry.RegisterForNavigation<RolePermissionView, RolePermissionViewModel>();
        containerRegistry.RegisterForNavigation<CongesView, CongesViewModel>();
        containerRegistry.RegisterForNavigation<EmploiDuTempsView, EmploiDuTempsViewModel>();
        containerRegistry.RegisterForNavigation<FichesPaieView, FichesPaieViewModel>();

        containerRegistry.RegisterDialog<PinView, PinViewModel>();
        containerRegistry.RegisterDialog<ConfirmationExitView, ConfirmationExitViewModel>();

        containerRegistry.RegisterSingleton<IEmploiDuTempsService, EmploiDuTempsService>();
        containerRegistry.Register<RolesService>();
        containerRegistry.Register<PermissionCatalogSeeder>();
    }
}
