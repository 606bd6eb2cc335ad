using Microsoft.EntityFrameworkCore;
using Npgsql;
using Prism.Events;
using Prism.Ioc;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Employes.Services;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses
{
    /// <summary>
    /// Une opération de caisse n'est jamais retouchée ni effacée : elle se
    /// <b>contrepasse</b>, par une nouvelle opération de signe et de montant opposés qui
    /// garde le lien vers ce qu'elle annule (<see cref="OperationCaisseSet.OperationAnnuleeId"/>).
    /// </summary>
    public static class AnnulationOperationCaisse
    {
        /// <summary>
        /// Raison pour laquelle l'annulation est refusée — opération introuvable, qui
        /// <i>est</i> déjà une annulation, déjà annulée, ou de montant nul — ou <c>null</c>
        /// quand elle est faisable.
        /// </summary>
        public static string? PourquoiNonAnnulable(OperationCaisseSet? operation, bool sessionOuverte, bool dejaAnnulee)
        {
            if (operation == null)
                return "Cette opération est introuvable.";

            if (operation.OperationAnnuleeId != null)
                return "C'est déjà une annulation : elle ne s'annule pas à son tour.";

            if (dejaAnnulee)
                return "Cette opération a déjà été annulée.";

            // Only an operation where both the cash and card amounts are 0 is refused; a card-only
            // operation can still be cancelled.
            if (operation.Montant == 0 && operation.MontantTPE == 0)
                return "Son montant est nul : il n'y a rien à annuler.";

            return null;
        }

        /// <summary>
        /// Avertissement à afficher avant confirmation — <see langword="null"/> quand il n'y a
        /// rien à dire. Prévient du recalcul du théorique quand la session est clôturée, et
        /// rappelle, quand l'opération porte un document, que celui-ci n'est pas modifié.
        /// </summary>
        public static string? Avertissement(OperationCaisseSet? operation, bool sessionOuverte = true)
        {
            string? document = AvertissementDocument(operation);

            // The closed-session warning needs the operation's session id, so there is none when
            // the operation is null.
            string? session = sessionOuverte || operation == null
                ? null
                : $"Sa session de caisse (n° {operation.SessionSetId}) est CLÔTURÉE : l'annulation y est " +
                  $"enregistrée, et son montant théorique comme son écart de caisse seront recalculés. " +
                  $"Le comptage déjà fait, lui, ne change pas.";

            if (document == null) return session;
            if (session == null) return document;
            return session + "\n\n" + document;
        }

        private static string? AvertissementDocument(OperationCaisseSet? operation)
        {
            // A sale takes precedence over a customer purchase when both ids are set.
            if (operation?.SortieId != null)
                return $"Elle est portée par la vente n° {operation.SortieId} : la vente elle-même " +
                       $"n'est PAS modifiée (lignes, stock, total). Si cette vente est modifiée ou " +
                       $"supprimée plus tard, son opération sera recréée et cette annulation disparaîtra.";

            if (operation?.EntreesAchatClientSetId != null)
                return $"Elle est portée par l'achat client n° {operation.EntreesAchatClientSetId} : " +
                       $"l'achat lui-même n'est PAS modifié. Si cet achat est modifié ou supprimé plus " +
                       $"tard, son opération sera recréée et cette annulation disparaîtra.";

            return null;
        }

        /// <summary>Libellé du document d'origine — <see langword="null"/> pour une saisie
        /// manuelle qui n'en a pas.</summary>
        public static string? Document(int? sortieId, int? achatClientId)
        {
            // Same precedence as AvertissementDocument: the sale first, then the customer
            // purchase.
            if (sortieId != null) return $"vente n° {sortieId}";

            if (achatClientId != null) return $"achat client n° {achatClientId}";

            return null;
        }

        /// <summary>
        /// La contrepassation : une opération de montants opposés, avec le même motif, la
        /// même date, la même session et le même client que l'originale. La raison éventuelle
        /// est ajoutée à l'<see cref="OperationCaisseSet.Observation"/>.
        /// </summary>
        public static OperationCaisseSet Contrepassation(OperationCaisseSet originale, string? raison = null)
        {
            ArgumentNullException.ThrowIfNull(originale);

            // The observation starts with PrefixeObservation followed by the original id, e.g.
            // "Annulation de l'opération n° 42 — erreur".
            string observation = $"{PrefixeObservation} {originale.Id}";
            if (!string.IsNullOrWhiteSpace(raison))
                observation += " — " + raison.Trim();

            // The type is kept and only the amounts are negated: an entry of 500 is cancelled by
            // an entry of -500, not by an exit.
            return new OperationCaisseSet
            {
                OperationAnnuleeId = originale.Id,
                SessionSetId = originale.SessionSetId,
                Date = originale.Date,
                TypeOperationCaisse = originale.TypeOperationCaisse,
                MotifOperationCaisse = originale.MotifOperationCaisse,
                ClientSetId = originale.ClientSetId,
                Montant = -originale.Montant,
                MontantTPE = -originale.MontantTPE,
                Observation = observation,
            };
        }

        public const string PrefixeObservation = "Annulation de l'opération n°";
    }
}
