using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.AI.Services;
using DalvoNo.Core;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.UI.Grid;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.Configurations.Securite;

namespace DalvoNo.Modules.Configurations.Parametres;

public class ParametresModule : IModule
{
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterSingleton<IParametresService, Services.ParametresService>();
        containerRegistry.RegisterForNavigation<ParametresView, ParametresViewModel>();
        containerRegistry.RegisterDialog<RestoreConfirmationView, RestoreConfirmationViewModel>();
        containerRegistry.RegisterForNavigation<BilanSecuriteView, BilanSecuriteViewModel>();
        containerRegistry.RegisterSingleton<BilanSecuriteUploader>();
        containerRegistry.RegisterSingleton<Modules.Support.IssueReportUploader>();
        containerRegistry.RegisterSingleton<Modules.Core.Notifications.NotificationsOfficineService>();
        containerRegistry.RegisterForNavigation<Notifications.NotificationsConfigView, Notifications.NotificationsConfigViewModel>();
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
        // Paramètres de l'officine en cache dès le démarrage (verrous, PIN, quantités en sortie).
        _ = containerProvider.Resolve<IParametresService>().LoadAsync();
        // Nom de l'officine, imprimé sur les fiches réglementaires et les états PDF des grilles.
        var officines = containerProvider.Resolve<Repository<OfficineSet>>();
        _ = Task.Run(async () => GridReportBranding.Officine = (await officines.GetFirstOrDefaultAsync(o => true))?.NomOfficine);

        // Bilans d'intrusion : démarrage de l'uploader. Sans effet s'il n'est pas enregistré.
        try
        {
            // The empty catch also covers a failed resolve, so a missing registration never stops
            // the module from starting.
            containerProvider.Resolve<BilanSecuriteUploader>().Start();
        }
        catch { /* best-effort */ }

        // Signalements d'incidents : vidage du spool (CrashReporter, SignalerProbleme) vers le portail.
        try { containerProvider.Resolve<Modules.Support.IssueReportUploader>().Start(); }
        catch { /* best-effort */ }

        // Jeton machine : synchronisé pour CE PC à chaque démarrage, en arrière-plan.
        try
        {
            var config = containerProvider.Resolve<SecureConfigService>();
            // Discarded task: the sync runs in the background, and its exceptions are not caught
            // here; the catch covers only the config resolve.
            _ = Task.Run(() => Modules.Support.PosteJetonMachine.Synchroniser(config));
        }
        catch { /* best-effort */ }
    }
}

internal class MultiUserModeChangedEvent : PubSubEvent<bool>
{
}
