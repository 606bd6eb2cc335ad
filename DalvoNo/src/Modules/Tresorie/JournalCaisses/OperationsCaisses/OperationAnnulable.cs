/*
 * Holds one cash operation offered for cancellation as init-only values, and builds from them a
 * single-line summary that also serves as its string form.
 */
using System;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses
{
    /// <summary>
    /// Une opération de caisse proposée à l'annulation, avec son résumé d'affichage.
    /// </summary>
    public sealed class OperationAnnulable
    {
        public int Id { get; init; }

        public DateTime Date { get; init; }

        public decimal Montant { get; init; }

        public decimal MontantTPE { get; init; }

        public string? Libelle { get; init; }

        public string? Client { get; init; }

        public string? Observation { get; init; }

        public string? Document { get; init; }

        public string Resume
        {
            get
            {
                // Time, label and amount always come first; for example, Date 14:05:00, Libelle
                // Retrait and Montant 1500 give 14:05:00 · Retrait · 1,500.00 DA under an English
                // culture.
                string resume = $"{Date:HH:mm:ss} · {Libelle} · {Montant:N2} DA";
                if (MontantTPE != 0)
                    resume += $" (TPE {MontantTPE:N2})";
                // Client, document and observation are added in that order, each only when it has
                // non-whitespace text.
                if (!string.IsNullOrWhiteSpace(Client))
                    resume += " · " + Client;
                if (!string.IsNullOrWhiteSpace(Document))
                    resume += " · " + Document;
                if (!string.IsNullOrWhiteSpace(Observation))
                    resume += " · " + Observation;
                return resume;
            }
        }

        public override string ToString() => Resume;
    }
}
