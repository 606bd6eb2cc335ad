using Prism.Ioc;
using DalvoNo.Modules.CHIFA.Exploration;
using DalvoNo.Modules.CHIFA.Importation;
using DalvoNo.Modules.CHIFA.Models;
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

            // Importation (job 15) : versement du client.
            containerRegistry.RegisterDialog<VersementImportDialogView, VersementImportDialogViewModel>();

            // Rapprochement CNAS (job 19).
            containerRegistry.RegisterForNavigation<ChifaReconciliationView, ChifaReconciliationViewModel>();
        }
    }
}
