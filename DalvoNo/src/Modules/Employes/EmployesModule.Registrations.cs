/*
 * Registers the employees module with the Prism container. This covers authentication services, a
 * single role provider, five screens that can be navigated to, the PIN and exit-confirmation
 * dialogs, and the schedule, roles and permission-seeding services. Each navigation registration
 * binds a view to its view model, so the constructors of those view models are resolved from this
 * container.
 */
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
    /// d'authentification (<see cref="IContainerRegisteryExtentions.AddUserAuthenticationServices"/>),
    /// des rôles et des horaires.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.AddUserAuthenticationServices();
        // A single `EmployeRoleProvider` instance serves every request for `ISecurityRoleProvider`
        // for the container's lifetime.
        containerRegistry.RegisterSingleton<DalvoNo.Core.Security.Services.ISecurityRoleProvider, EmployeRoleProvider>();
        containerRegistry.RegisterForNavigation<EmployeView, EmployeViewModel>();
        containerRegistry.RegisterForNavigation<RolePermissionView, RolePermissionViewModel>();
        containerRegistry.RegisterForNavigation<CongesView, CongesViewModel>();
        containerRegistry.RegisterForNavigation<EmploiDuTempsView, EmploiDuTempsViewModel>();
        containerRegistry.RegisterForNavigation<FichesPaieView, FichesPaieViewModel>();

        // Dialogs are registered by view and view model, so they can be opened through
        // `IDialogService`.
        containerRegistry.RegisterDialog<PinView, PinViewModel>();
        containerRegistry.RegisterDialog<ConfirmationExitView, ConfirmationExitViewModel>();

        // The schedule service is a shared singleton. `RolesService` and
        // `PermissionCatalogSeeder`, below, are transient, with a new instance on each resolve.
        containerRegistry.RegisterSingleton<IEmploiDuTempsService, EmploiDuTempsService>();
        containerRegistry.Register<RolesService>();
        containerRegistry.Register<PermissionCatalogSeeder>();
    }
}
