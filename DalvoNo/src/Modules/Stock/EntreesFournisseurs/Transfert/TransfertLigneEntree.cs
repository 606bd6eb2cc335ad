/*
 * Starts the move of entry lines to another supplier entry. OuvrirAsync runs three checks in
 * order, and each one stops before any dialog opens: the update permission, the closure of the
 * source entry, then the critical-action gate. Only then does the transfer dialog open. On OK, the
 * caller's callback receives the moved line ids and a success message shows the dialog's summary.
 */
using System.Windows;
using Prism.Ioc;
using Prism.Services.Dialogs;
using DalvoNo.Core.Security.Services;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Stock.Cloture;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Transfert
{
    /// <summary>
    /// Action de transfert d'une ligne d'entrée fournisseur vers une autre entrée.
    /// </summary>
    public static class TransfertLigneEntree
    {
        public const string Libelle = "Transférer vers une autre entrée";
        public const string Infobulle = "Déplace cette ligne, et d'autres de la même entrée si vous le souhaitez, vers une autre entrée fournisseur — les lots, les quantités et le stock ne changent pas";

        /// <summary>
        /// Split on ':' further down into the two arguments of the critical-action gate.
        /// </summary>
        private const string Permission = "EntreeFournisseurJournal:Update";

        public static bool Autorise()
        {
            try
            {
                return ContainerLocator.Container.Resolve<ISecurityService>().CanExecute(Permission);
            }
            catch
            {
                // A failed resolve or check counts as not allowed.
                return false;
            }
        }

        /// <param name="apres">Appelé une fois le déplacement fait, avec les lignes déplacées.</param>
        public static async Task OuvrirAsync(
            IDialogService dialogService,
            int ligneId,
            int entreeId,
            Func<IReadOnlyCollection<int>, Task> apres)
        {
            if (!Autorise())
            {
                dialogService.ShowWarning(
                    "Votre rôle ne permet pas de modifier les entrées fournisseurs.",
                    "Transfert impossible");
                return;
            }

            // Pas de boîte de dialogue pour rien : la clôture se vérifie en amont.
            if (await ActionsClotureEntree.RefuserSiClotureeAsync(entreeId))
                return;

            var parties = Permission.Split(':');
            if (!await ContainerLocator.Container
                    .Resolve<ICriticalActionGate>()
                    .RequireAsync(parties[0], parties[1]))
                return;

            // Only the clicked line id is passed; the dialog loads the other lines of its entry
            // from it.
            var parametres = new DialogParameters
            {
                { TransfertLigneEntreeDialogViewModel.ParamLigneId, ligneId },
            };

            // The last argument names the window that hosts the dialog.
            dialogService.ShowDialog("TransfertLigneEntreeDialogView", parametres, async resultat =>
            {
                // Cancel or close ends here without calling the callback.
                if (resultat.Result != ButtonResult.OK)
                    return;

                var lignesDeplacees = resultat.Parameters
                    .GetValue<List<int>>(TransfertLigneEntreeDialogViewModel.ParamLignes);

                try
                {
                    // Receives the List<int> of ids the dialog returns. A failure here still shows
                    // success, since the move itself is done.
                    await apres(lignesDeplacees);
                }
                catch (Exception)
                {
                    // Le déplacement, lui, a réussi : on le dit, on ne ment pas.
                }

                dialogService.ShowSuccess(
                    resultat.Parameters.GetValue<string>(TransfertLigneEntreeDialogViewModel.ParamResume),
                    "Succès");
            },
            "MessageBoxView");
        }
    }
}
