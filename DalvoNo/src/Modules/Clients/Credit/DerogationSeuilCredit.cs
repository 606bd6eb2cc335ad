using System;
using System.Threading.Tasks;
using Prism.Ioc;
using Prism.Services.Dialogs;
using DalvoNo.Modules.Core.MessageBoxViews;

namespace DalvoNo.Modules.Clients.Credit
{
    /// <summary>
    /// Contrôle du seuil de crédit du client avant une vente ou un encaissement.
    /// Le calcul se fait dans <see cref="SeuilCreditClient"/> à partir de <see cref="SituationCredit"/>.
    /// En cas de dépassement, l'officinal confirme ; en mode multi-utilisateur hors session
    /// administrateur, le code PIN du titulaire est ensuite exigé.
    /// </summary>
    public static class DerogationSeuilCredit
    {
        /// <summary>
        /// Vente au crédit : contrôle de la contribution visée de la sortie <paramref name="sortieId"/>.
        /// </summary>
        public static Task<bool> AutoriserAsync(
            IDialogService dialogs, int? clientId, int sortieId, decimal contributionVisee)
            => AutoriserAsync(dialogs, clientId, sortieId,
                s => SeuilCreditClient.EvaluerVente(s, contributionVisee));

        /// <summary>
        /// Règlement d'une sortie : le versement (<paramref name="versement"/>) remplace la
        /// contribution enregistrée.
        /// </summary>
        public static Task<bool> AutoriserEncaissementAsync(
            IDialogService dialogs, int? clientId, int sortieId, decimal versement)
            => AutoriserAsync(dialogs, clientId, sortieId,
                s => SeuilCreditClient.EvaluerEncaissement(s, versement));

        private static async Task<bool> AutoriserAsync(
            IDialogService dialogs, int? clientId, int sortieId,
            Func<SituationCredit, DepassementSeuilCredit?> evaluer)
        {
            // No client, or a non-positive id, means there is no account to check, so the
            // operation is allowed.
            if (clientId is null or <= 0) return true;
            DepassementSeuilCredit? depassement;
            try
            {
                var repo = new SeuilCreditRepository(Prism.Ioc.ContainerLocator.Container
                    .Resolve<Func<Microsoft.EntityFrameworkCore.DbContext>>());
                var situation = await repo.LireAsync(clientId.Value, sortieId);
                // A client or sale that cannot be found is not blocked.
                if (situation == null) return true;
                depassement = evaluer(situation);
            }
            catch (Exception ex)
            {
                // Une erreur de lecture ne doit pas bloquer la vente.
                DalvoNo.Modules.Support.CrashReporter.Report(ex, "Seuil de crédit — lecture du compte client");
                return true;
            }

            if (depassement is null) return true;

            // Brings the main window to the front so the confirmation is not hidden behind another
            // window.
            System.Windows.Application.Current?.MainWindow?.Activate();
            if (!await ConfirmerAsync(dialogs, SeuilCreditClient.Message(depassement) +
                    System.Environment.NewLine + System.Environment.NewLine +
                    "Autoriser quand même ce crédit ? (code PIN du titulaire)"))
                return false;
            // The PIN is asked only after staff confirm; cancelling the confirmation refuses at
            // once.
            return await PinTitulaireAsync(dialogs);
        }

        private static Task<bool> ConfirmerAsync(IDialogService dialogs, string message)
        {
            var reponse = new TaskCompletionSource<bool>();
            dialogs.ShowConfirmation(message, "Seuil de crédit dépassé",
                (IDialogResult r) => reponse.TrySetResult(r.Result == ButtonResult.OK));
            return reponse.Task;
        }

        /// <summary>Fenêtre de code PIN titulaire.</summary>
        private static Task<bool> PinTitulaireAsync(IDialogService dialogs)
        {
            var container = Prism.Ioc.ContainerLocator.Container;
            var settings = container.Resolve<DalvoNo.Core.Security.Services.IApplicationSettings>();
            var security = container.Resolve<DalvoNo.Core.Security.Services.ISecurityService>();
            // In single-user mode or an admin session, the staff confirmation is enough.
            if (!settings.IsMultiUserMode || security.IsAdminSession)
                return Task.FromResult(true);

            var reponse = new TaskCompletionSource<bool>();
            dialogs.ShowDialog("PinView",
                new DialogParameters { { "TitulaireSeul", true } },
                (IDialogResult r) => reponse.TrySetResult(r.Result == ButtonResult.OK),
                "MessageBoxView");
            return reponse.Task;
        }
    }
}
