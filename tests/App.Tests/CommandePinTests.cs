using Prism.Events;
using Prism.Ioc;
using Prism.Services.Dialogs;
using Prism.Unity;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Setup;

namespace App.Tests;

/// <summary>A command that asks for the PIN ("Postes" → Valider) runs in single-user mode.</summary>
public class CommandePinTests
{
    [Fact]
    public async Task Une_commande_avec_PIN_s_execute_en_mode_mono_utilisateur()
    {
        // As App.RegisterTypes (single-user mode, the default) and PrismApplication (its dialog service is WPF:
        // none is shown in single-user mode).
        var conteneur = new UnityContainerExtension();
        InscriptionsDemarrage.Enregistrer(conteneur, new ApplicationSettings());
        conteneur.RegisterSingleton<ISecurityRoleProvider, DalvoNo.Modules.Employes.Services.EmployeRoleProvider>();
        conteneur.RegisterInstance<IEventAggregator>(new EventAggregator());
        conteneur.RegisterInstance<IDialogService>(new SansDialogue());
        // As SecurityBootstrapper.InitializePrism8 does.
        SecurityGateway.Initialize((IIdentityVerificationService)conteneur.Resolve(typeof(IIdentityVerificationService)),
            (ISecurityService)conteneur.Resolve(typeof(ISecurityService)));

        var valide = false;
        // As PostesViewModel's ValiderCommand; Execute reaches this branch past the licence gate (no licence here).
        var valider = new AppCommand(() => valide = true) { Caption = "Valider", RequirePin = true };
        await valider.ExecuteWithPinAsync(null);

        Assert.True(valide);
    }

    private sealed class SansDialogue : IDialogService
    {
        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback) { }
        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName) { }
        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback) { }
        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName) { }
    }
}
