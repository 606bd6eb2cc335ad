using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Modules.Assistant.Corpus;
using DalvoNo.Modules.Assistant.Data;
using DalvoNo.Modules.Assistant.Services;
using DalvoNo.Modules.Core.AI;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace Home.Tests;

/// <summary>
/// The Assistant, on the AI stand-in (stubs/AiProxy), asks in its first pass for the catalogue
/// query that fits a stock question, and answers in its second pass with the stock the database holds.
/// </summary>
[Collection(BaseAccueil.Nom)]
public class AssistantStockTests(BaseAccueil b)
{
    /// <summary>
    /// GeminiProxyAIService's reading of the proxy's text, the text being the stand-in's answer (the class itself
    /// reads its proxy token through DPAPI, which is Windows-only).
    /// </summary>
    private sealed class IaStandIn : IAIService
    {
        public Task<string> AnalyzeInvoiceAsync(string prompt, List<byte[]> imagesBytes, string? operation = null)
            => Task.FromResult(ReponseJsonIA.Nettoyer(AiProxy.Reponses.Repondre(prompt, imagesBytes.Count)));

        public Task<AiAnalysisResult<T>> AnalyzeInvoiceAsync<T>(string prompt, List<byte[]> imagesBytes, string? operation = null)
            => Task.FromResult(AiProxy.Reponses.Repondre(prompt, imagesBytes.Count) is var texte && string.IsNullOrWhiteSpace(texte)
                ? new AiAnalysisResult<T>(default, string.Empty, "Réponse vide du proxy IA.") : ReponseJsonIA.Lire<T>(texte));
    }

    [Fact]
    public async Task L_assistant_donne_le_stock_de_doliprane_500_lu_en_base()
    {
        Func<AppDbContext> fabrique = () => new AppDbContext();
        // As the Dépôts screen, the product form and a stock take-up (receipt line) store them.
        await new Repository<DepotSet>(fabrique).AddAsync(new DepotSet { Designation = "Pharmacie", Actif = true, IsPrincipale = true });
        var produit = await new Repository<ProduitSet, Guid>(fabrique).AddAsync(new ProduitSet
        {
            Id = Guid.NewGuid(), NomCommercial = "DOLIPRANE 500 MG CPR", CodeBarre = Guid.NewGuid().ToString("N")[..13], Actif = true,
        });
        var entree = await new Repository<EntreeRegularisationSet>(fabrique).AddAsync(new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise de stock" });
        await new LigneEntreeRepository(fabrique).ValiderNouveauAsync(new LigneEntreeSet
        {
            EntreeId = entree.Id, ProduitId = produit.Id, Lot = "L500", Expiration = DateTime.Today.AddYears(1), Qte = 12m, PrixVente = 250m,
        });

        // As the container gives ISecurityService: the licence's façade over the security service.
        var securite = new LicenceSecurityService(new SecurityService<PermissionCatalogSet, RolePermissionSet, EmployeePermission>(
            fabrique, new EmployeRoleProvider(), new ApplicationSettings { IsMultiUserMode = false }));
        var corpus = new CorpusStore();
        var conversation = new AssistantConversation(corpus, new IaStandIn(), new AssistantExecutor(corpus, securite),
            new AssistantDataService(fabrique, securite), securite, fabrique);

        var r = await conversation.RepondreAsync("Combien de Doliprane 500 en stock ?", []);

        Assert.Null(r.Erreur);
        Assert.Contains("DOLIPRANE 500 MG CPR : 12 en stock", r.Reponse?.Reponse);
    }
}
