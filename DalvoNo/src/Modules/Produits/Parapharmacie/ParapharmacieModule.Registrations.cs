using Prism.Ioc;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Modules.Produits.Parapharmacie.Parapharmacies;
using DalvoNo.Modules.Produits.Parapharmacie.PhotoSubmission;

namespace DalvoNo.Modules.Produits.Parapharmacie;

public partial class ParapharmacieModule
{
    /// <summary>
    /// The parapharmacy tab (sidebar "Parapharmacie": products, categories, attributes) with its
    /// search criteria, and the photo-submission dialog it opens.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.Register<FixedCriterionDefinitionsFactory<ParapharmacieSet>, ParapharmacieFixedCriterionDefinitionFactory>();
        containerRegistry.RegisterForNavigation<PrincipleParapharmacieView, PrincipleParapharmacieViewModel>();
        containerRegistry.RegisterDialog<PhotoSubmissionView, PhotoSubmissionViewModel>();
    }
}
