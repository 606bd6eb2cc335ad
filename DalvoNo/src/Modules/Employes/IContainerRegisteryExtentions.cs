using Microsoft.EntityFrameworkCore.Diagnostics;
using Prism.Ioc;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Modules.Employes.Services;

namespace DalvoNo.Modules.Employes;

/// <summary>
/// Methodes dextension afin de simplifier l'inscription des types implanter dans le module
/// </summary>
public static class IContainerRegisteryExtentions
{
    /// <summary>
    /// Methode d'extension pour enregistrer les services auxiliaire facilitant 
    /// l'authentification utilisateur
    /// </summary>
    /// <param name="containerRegistery"></param> le conteneur global à Prism
    public static void AddUserAuthenticationServices(this IContainerRegistry containerRegistery)
    {
        // One shared security service for the whole application: the licence formula's refusal
        // around the role and employee permissions (SecurityService).
        containerRegistery.RegisterSingleton<ISecurityService, DalvoNo.Modules.Core.Services.LicenceSecurityService>();

        containerRegistery.RegisterSingleton<IApplicationSettings, ApplicationSettings>();
        // Resolving SaveChangesInterceptor yields the audit interceptor, so a context asking for
        // that base type gets auditing.
        containerRegistery.RegisterSingleton<SaveChangesInterceptor, AuditInterceptor>();
        containerRegistery.RegisterSingleton<EmployeStampInterceptor>();
        // Registered as a single instance so every resolver shares the same audit background
        // service.
        containerRegistery.RegisterSingleton<AuditBackgroundService>();
        containerRegistery.RegisterSingleton<IIdentityVerificationService, IdentityVerificationService>();
        containerRegistery.RegisterSingleton<ICriticalActionGate, CriticalActionGate>();
        // Singleton so the session-lock watcher and its state exist once for the application.
        containerRegistery.RegisterSingleton<IVerrouillageSessionSurveillance, VerrouillageSessionSurveillance>();
    }
}
