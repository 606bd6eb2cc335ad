using System;
using System.Linq;
using System.Printing;
using DalvoNo.Setup;

namespace DalvoNo.Modules.Core.Printing
{
    /// <summary>
    /// Affectation des imprimantes par destination (ImprimanteA4, ImprimanteTicket,
    /// ImprimanteCodeBarre, ImprimantePreparations). Repli : défaut Windows.
    /// </summary>
    public static class PrinterResolver
    {
        /// <summary>
        /// Nom de l'imprimante d'étiquettes historique, utilisé en repli quand aucune
        /// imprimante code-barres n'est configurée ou trouvée.
        /// </summary>
        public const string LegacyBarcodePrinter = "Gprinter  GP-3150TN";

        /// <summary>
        /// Trouve l'imprimante par son nom exact (sans tenir compte de la casse) ;
        /// null si le nom est vide, introuvable ou en cas d'erreur.
        /// </summary>
        public static PrintQueue? ByName(string? printerName)
        {
            // A blank name returns null without querying the spooler, which lets the ?? fallback
            // chains move on to the next choice.
            if (string.IsNullOrWhiteSpace(printerName)) return null;
            try
            {
                using var server = new LocalPrintServer();
                return server.GetPrintQueues().FirstOrDefault(pq =>
                    pq.Name.Equals(printerName, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return null;
            }
        }

        public static PrintQueue? Default()
        {
            try
            {
                using var server = new LocalPrintServer();
                return server.DefaultPrintQueue;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The order is the configured barcode printer, then the legacy one, then the Windows
        /// default. The result can still be null if no default exists.
        /// </summary>
        public static PrintQueue? BarcodePrinter()
            => ByName(SettingsService.Load()?.ImprimanteCodeBarre)
               ?? ByName(LegacyBarcodePrinter)
               ?? Default();

        public static PrintQueue? A4Printer()
            => ByName(SettingsService.Load()?.ImprimanteA4) ?? Default();

        public static PrintQueue? TicketPrinter()
            => ByName(SettingsService.Load()?.ImprimanteTicket) ?? Default();

        /// <summary>
        /// Imprimante dédiée aux étiquettes de préparation. Sans imprimante de
        /// préparations configurée : repli sur l'imprimante code-barres, puis
        /// l'imprimante historique, puis le défaut Windows.
        /// </summary>
        public static PrintQueue? PreparationsPrinter()
        {
            // Settings are loaded once here, so both names come from the same snapshot.
            var settings = SettingsService.Load();
            return ByName(settings?.ImprimantePreparations)
                   ?? ByName(settings?.ImprimanteCodeBarre)
                   ?? ByName(LegacyBarcodePrinter)
                   ?? Default();
        }
    }
}
