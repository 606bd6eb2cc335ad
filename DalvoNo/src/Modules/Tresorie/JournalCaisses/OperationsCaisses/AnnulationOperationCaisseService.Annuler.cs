using Microsoft.EntityFrameworkCore;
using Prism.Ioc;
using Prism.Services.Dialogs;
using DalvoNo.Models;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses
{
    public partial class AnnulationOperationCaisseService
    {
        /// <summary>
        /// Annule l'opération <paramref name="operationId"/> par contrepassation : droit
        /// d'annuler, refus métier (<see cref="AnnulationOperationCaisse.PourquoiNonAnnulable"/>),
        /// confirmation avec l'avertissement, PIN, puis enregistrement et annonce. Faux si
        /// l'annulation n'a pas eu lieu.
        /// </summary>
        public async Task<bool> AnnulerAsync(int operationId, string? raison = null)
        {
            if (!PeutAnnuler())
            {
                Avertir("Vous n'avez pas le droit d'annuler une opération de caisse.");
                return false;
            }

            OperationCaisseSet? operation;
            bool sessionOuverte;
            bool dejaAnnulee;
            await using (var db = _dbFactory())
            {
                var ligne = await db.Set<OperationCaisseSet>().AsNoTracking()
                    .Where(o => o.Id == operationId)
                    .Select(o => new
                    {
                        Operation = o,
                        SessionOuverte = o.SessionSet.DateCloture == null,
                        DejaAnnulee = o.Annulations.Any()
                    })
                    .FirstOrDefaultAsync();
                operation = ligne?.Operation;
                sessionOuverte = ligne?.SessionOuverte ?? false;
                dejaAnnulee = ligne?.DejaAnnulee ?? false;
            }

            var refus = AnnulationOperationCaisse.PourquoiNonAnnulable(operation, sessionOuverte, dejaAnnulee);
            if (refus != null)
            {
                Avertir(refus);
                return false;
            }

            if (!Confirmer(AnnulationOperationCaisse.Avertissement(operation, sessionOuverte)))
                return false;

            if (!await _gate.RequireAsync("JournalOperationsCaisse", "Annuler"))
                return false;

            var contrepassation = AnnulationOperationCaisse.Contrepassation(operation!, raison);
            try
            {
                await _repository.AddAsync(contrepassation);
            }
            catch (Exception ex) when (SessionCloseeGuard.EstRefusSessionCloturee(ex, out var message))
            {
                Avertir(message ?? "La session de caisse est clôturée.");
                return false;
            }
            catch (Exception ex) when (EstDoubleAnnulation(ex))
            {
                Avertir("Cette opération vient d'être annulée depuis un autre poste.");
                return false;
            }

            Annoncer(operationId);
            return true;
        }

        /// <summary>Service de dialogue de l'application ; aucun hors application (rien à montrer).</summary>
        private static IDialogService? Dialogues =>
            ContainerLocator.Container is { } c ? c.Resolve<IDialogService>() : null;

        private static void Avertir(string message) => Dialogues?.ShowWarning(message, Titre);

        /// <summary>Demande la confirmation (modale) ; sans interface, l'appel vaut confirmation.</summary>
        private static bool Confirmer(string? avertissement)
        {
            if (Dialogues is not { } dialogues) return true;
            bool confirme = false;
            var message = "Annuler cette opération de caisse ? Une opération inverse sera enregistrée."
                + (avertissement is null ? string.Empty : "\n\n" + avertissement);
            dialogues.ShowConfirmation(message, Titre, r => confirme = r.Result == ButtonResult.OK);
            return confirme;
        }
    }
}
