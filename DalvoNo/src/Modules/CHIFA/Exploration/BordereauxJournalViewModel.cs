/*
 * Drives the CHIFA bordereaux tab. Each bordereau is projected into a BordereauJournalEntry row.
 * Opening a row loads its invoices, builds an unverified analysis, shows the row, then fills in
 * its CNAS status. Opening a row in state C or V, or with a positive MontVir, also starts the
 * rejection analysis without awaiting it; that analysis fetches the CNAS payment journal and
 * reconciles it with the invoices. Both paths write their results onto the row itself.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.CHIFA.Services;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.CHIFA.Exploration
{
    [SecureResource("BordereauxJournal")]
    public class BordereauxJournalViewModel : EntityViewModel<Models.Bordereau, long>, IViewModelHeader
    {
        // Icône partagée avec la barre latérale (pack://)
        private const string SidebarIcon = "pack://application:,,,/Ressources/Icons/ChifaBordereauxSidebar1.png";

        private readonly BordereauRepository _bordereauRepository;
        private readonly ChifaBordereauSuiviService _suiviService;

        public DelegateCommand<BordereauJournalEntry> DisplayEntity { get; }

        /// <summary>
        /// Manual trigger for the same analysis that ConsultAsync may start on its own;
        /// IsAnalysingRejets keeps the two from overlapping.
        /// </summary>
        public DelegateCommand<BordereauJournalEntry> AnalyserRejetsCommand { get; }

        public BordereauxJournalViewModel(BordereauRepository bordereauRepository, ChifaBordereauSuiviService suiviService, Func<Models.ChifaOfficineContext> dbContextFactory)
            : base(bordereauRepository, b => b.IdBord,
                searchViewModel: new BordereauSearchViewModel(dbContextFactory, new BordereauFixedCriterionDefinitionFactory()))
        {
            _bordereauRepository = bordereauRepository;
            _suiviService = suiviService;
            // Id and IdBord both take IdBord. NbFactures and NbFacturesCm are the sizes of the two
            // invoice collections.
            CurrentProjector = b => new BordereauJournalEntry
            {
                Id = b.IdBord, IdBord = b.IdBord, NumBord = b.NumBord, CodeCentre = b.CodeCentre, Etat = b.Etat,
                MontVir = b.MontVir, Duplicata = b.Duplicata, NbFactures = b.Factures.Count, NbFacturesCm = b.FactureCms.Count,
                DateOuverture = b.DateOuverture, DateCloture = b.DateCloture
            };
            // The command does not wait: ConsultAsync updates the row step by step as each await
            // completes.
            DisplayEntity = new DelegateCommand<BordereauJournalEntry>(async row => await ConsultAsync(row));
            AnalyserRejetsCommand = new DelegateCommand<BordereauJournalEntry>(async row => await AnalyserRejetsAsync(row));
            SecondaryCommands = [];
        }

        public string IconParentCommand => SidebarIcon;

        public string Title => "Bordereaux CHIFA";

        public ICommand PrimaryCommand => null;

        public IEnumerable<ICommand> SecondaryCommands { get; }

        private async Task ConsultAsync(BordereauJournalEntry row)
        {
            if (row == null) return;

            // Base CHIFA injoignable / données corrompues : afficher l'erreur EN LIGNE
            // plutôt que de laisser l'exception remonter.
            try
            {
                // Keeping the invoices on the row lets AnalyserRejetsAsync reuse them instead of
                // querying again.
                row.FacturesRecon = await _bordereauRepository.GetFacturesForReconciliationAsync(row.NumBord);
            }
            catch (Exception ex)
            {
                // Clearing FacturesRecon makes a later analysis reload the invoices. The row is
                // still displayed, and its analysis shows only the error message.
                row.FacturesRecon = null;
                row.RejetAnalyse = Exploration.BordereauRejetAnalyse.Erreur(
                    "Base CHIFA injoignable : " + ex.Message);
                row.StatutCnas = "Indisponible — base CHIFA injoignable";
                DisplayedEntity = row;
                return;
            }
            // With a null journal every entry is NonVerifie and Verifie is false. For 3 invoices,
            // Resume shows "3 facture(s) — total dû …" plus the prompt to run the CNAS analysis.
            row.RejetAnalyse = Exploration.BordereauRejetAnalyse.Analyser(row.FacturesRecon, null);
            DisplayedEntity = row;

            // Analyse ↔ CNAS automatique pour un bordereau à l'état C ou V,
            // ou déjà viré (montant réglé non nul).
            if (row.Etat == 'C' || row.Etat == 'V' || (row.MontVir ?? 0m) > 0m)
                _ = AnalyserRejetsAsync(row);

            // Statut CNAS : décision par le montant du bordereau (MontantVir)
            var montVir = row.MontVir ?? 0m;
            // A positive MontVir takes priority over Etat. A row with Etat 'C' and MontVir 1200 is
            // shown as settled without calling the tracking service.
            if (montVir > 0m)
                row.StatutCnas = $"Réglé — {montVir:N2} DA (base CHIFA)";
            else if (row.Etat == 'C')
            {
                // Bordereau non réglé : interroger le suivi CNAS, en prévenant
                // l'utilisateur d'abord.
                row.StatutCnas = "Vérification côté CNAS…";
                // Only an unpaid row in state C reaches this call. The waiting text set just
                // before is replaced by the returned state or failure message.
                var suivi = await _suiviService.GetEtatAsync(row.NumBord);
                row.StatutCnas = suivi.Success ? suivi.Etat : $"Indisponible — {suivi.Message}";
            }
            else
                row.StatutCnas = "Non transmis à la CNAS";
        }

        /// <summary>
        /// Analyse des rejets : télécharge le journal de paiement CNAS de ce
        /// bordereau et le rapproche des factures.
        /// </summary>
        private async Task AnalyserRejetsAsync(BordereauJournalEntry row)
        {
            // Stops a second analysis of the same row while one is running, for example a button
            // click during the automatic run.
            if (row == null || row.IsAnalysingRejets) return;
            row.IsAnalysingRejets = true;
            try
            {
                // If ConsultAsync failed, FacturesRecon is null and the invoices are loaded again
                // here.
                var factures = row.FacturesRecon
                    ?? await _bordereauRepository.GetFacturesForReconciliationAsync(row.NumBord);

                var journal = await _suiviService.GetJournalPaiementAsync(row.NumBord, row.CodeCentre);
                // A missing journal yields an error-only analysis rather than a list of unverified
                // invoices.
                if (journal == null)
                {
                    row.RejetAnalyse = Exploration.BordereauRejetAnalyse.Erreur(
                        "Journal de paiement CNAS indisponible (bordereau non encore traité, ou service injoignable).");
                    return;
                }
                // A positive MontVir marks the bordereau as settled, so invoices with no payment
                // in the journal count as RejetTotal instead of EnAttente.
                row.RejetAnalyse = Exploration.BordereauRejetAnalyse.Analyser(factures, journal, bordereauRegle: (row.MontVir ?? 0m) > 0m);
            }
            catch (Exception ex)
            {
                row.RejetAnalyse = Exploration.BordereauRejetAnalyse.Erreur("Échec de l'analyse : " + ex.Message);
            }
            finally
            {
                // Runs on every path, including the early return for a missing journal, so the row
                // can be analysed again.
                row.IsAnalysingRejets = false;
            }
        }

        /// <summary>
        /// Asks the application dispatcher to navigate TabRegion to BordereauxJournalView.
        /// </summary>
        private static async Task AppCommandAction()
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "BordereauxJournalView");
            });
        }

        // Ajout dans l'Accordeon
        public static AppCommand AppCommand { get; set; } = new AppCommand(async () =>
        {
            await AppCommandAction();
        })
        {
            // Icon1Path is the same image as SidebarIcon.
            Caption = "Bordereaux CHIFA",
            Icon1Path = "pack://application:,,,/Ressources/Icons/ChifaBordereauxSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/ChifaBordereauxSidebar2.png",
            ToolTip = "Consulte les bordereaux CHIFA et les factures qu'ils regroupent"
        };
    }
}
