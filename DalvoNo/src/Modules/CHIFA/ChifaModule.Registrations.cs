using Prism.Ioc;
using DalvoNo.Modules.CHIFA.Exploration;
using DalvoNo.Modules.CHIFA.Importation;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.CHIFA.Projections;
using DalvoNo.Modules.CHIFA.Reconciliation;
using DalvoNo.Modules.CHIFA.Services;

namespace DalvoNo.Modules.CHIFA
{
    public partial class ChifaModule
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Base CHIFA Officine : un contexte neuf à chaque résolution (connexion de ChifaConnection).
            containerRegistry.Register<ChifaOfficineContext>(_ => new ChifaOfficineContext());
            containerRegistry.RegisterInstance<Func<ChifaOfficineContext>>(() => new ChifaOfficineContext());

            // Paramètres CHIFA (écran Paramètres) et rattachement des bénéficiaires.
            containerRegistry.RegisterSingleton<IChifaParametresService, ChifaParametresService>();
            containerRegistry.RegisterSingleton<IRattachementBeneficiairesService, RattachementBeneficiairesService>();

            // Exploration (job 16).
            containerRegistry.RegisterForNavigation<BeneficiairesJournalView, BeneficiairesJournalViewModel>();
            containerRegistry.RegisterForNavigation<BordereauxJournalView, BordereauxJournalViewModel>();
            containerRegistry.RegisterForNavigation<FacturesJournalView, FacturesJournalViewModel>();
            containerRegistry.RegisterForNavigation<FacturesCmJournalView, FacturesCmJournalViewModel>();
            containerRegistry.RegisterForNavigation<MedicamentCatalogueView, MedicamentCatalogueViewModel>();

            // Patients chroniques (job 18).
            containerRegistry.RegisterForNavigation<ClientsChroniquesView, ClientsChroniquesViewModel>();
            containerRegistry.RegisterForNavigation<ProjectionsChroniquesView, ProjectionsChroniquesViewModel>();
            containerRegistry.RegisterForNavigation<Projections.NonRevenus.ChroniquesNonRevenusView, Projections.NonRevenus.ChroniquesNonRevenusViewModel>();

            // Importation (job 15) : versement du client.
            containerRegistry.RegisterForNavigation<ChifaImportationView, ChifaImportationViewModel>();
            containerRegistry.RegisterDialog<VersementImportDialogView, VersementImportDialogViewModel>();
            // Surveillance des factures signées non importées : une instance partagée (pastille, écran d'import).
            containerRegistry.RegisterSingleton<Importation.NonImportees.FacturesNonImporteesService>();

            // Vente intégrée (job 13) : détail de la suggestion de marge.
            containerRegistry.RegisterDialog<SuggestionDetails.SuggestionChifaDialogView, SuggestionDetails.SuggestionChifaDialogViewModel>();
            containerRegistry.RegisterDialog<Majoration.ProduitsTueursDialogView, Majoration.ProduitsTueursDialogViewModel>();

            // Rapprochement CNAS (job 19).
            containerRegistry.RegisterForNavigation<ChifaReconciliationView, ChifaReconciliationViewModel>();

            // Statistiques (job 20) et réparation des ventes à signature échouée.
            containerRegistry.RegisterForNavigation<Statistiques.ChifaStatistiquesView, Statistiques.ChifaStatistiquesViewModel>();
            containerRegistry.RegisterSingleton<IVentesChifaSignatureEchoueeService, VentesChifaSignatureEchoueeService>();
        }
    }
}
