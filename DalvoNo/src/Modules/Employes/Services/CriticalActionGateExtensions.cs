using Prism.Commands;
using DalvoNo.Core.Base;

namespace DalvoNo.Modules.Employes.Services
{
	/// <summary>
	/// Extension du contrat ICriticalActionGate : habille une commande existante
	/// pour qu'elle demande le PIN avant son exécution.
	/// </summary>
	public static class CriticalActionGateExtensions
    {
        /// <summary>
        /// Retourne une copie de la commande dont l'exécution est précédée d'une vérification
        /// du PIN via le garde donné. Les métadonnées visuelles (légende, icônes, infobulle)
        /// sont recopiées ; CanExecute reste géré par la commande interne.
        /// </summary>
        public static AppCommand Gated(this ICriticalActionGate gate,
            AppCommand inner, string resource = null, string action = null)
        {
            // The inner command runs only after an OK from the PIN dialog; a refusal does nothing,
            // with no message.
            var gated = new AppCommand(async () =>
            {
                if (await gate.RequireAsync(resource, action))
                    inner.Execute();
            }, () => inner.CanExecute());

            gated.Caption = inner.Caption;
            gated.Icon1Path = inner.Icon1Path;
            gated.Icon2Path = inner.Icon2Path;
            // À défaut d'infobulle, on signale que cette commande est protégée par PIN.
            gated.ToolTip = inner.ToolTip ?? "Demande le code PIN de l'employé avant d'exécuter l'action critique";
            gated.Resource = inner.Resource;
            gated.Action = inner.Action;
            gated.WithConfirmation = inner.WithConfirmation;
            gated.ConfirmationMsg = inner.ConfirmationMsg;

            // Répercute les changements d'état de l'inner dans la version gated.
            inner.CanExecuteChanged += (_, _) => gated.RaiseCanExecuteChanged();

            return gated;
        }
    }
}
