/*
 * Maps resource keys to a root entity type and a deferred producer of fixed search criterion
 * definitions for that type. The table is built once with case-insensitive keys, and most entries
 * build a module factory and ask it for its definitions. Callers can check a key with EstConnu or
 * TryGet, or call Definitions directly, which gives an empty list for a null or unknown key.
 * Several keys share the same root type and factory, so here they differ only by name.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Officine.Agent.Recherche;

public static class RechercheRegistry
{
    /// <summary>
    /// Holds the entity type that criterion paths start from, plus a delegate rather than a list,
    /// so no definitions are built until they are asked for. Each call of the delegate runs the
    /// construction again, and the inline entries return a new list every time.
    /// </summary>
    public sealed record Entree(
        Type TypeRacine,
        Func<IReadOnlyList<FixedCriterionDefinition>> Definitions);

    /// <summary>
    /// Keys are compared with OrdinalIgnoreCase, so "Ventes" and "VENTES" reach the same entry. The
    /// initializer assigns through the indexer, so a repeated key, even one differing only in case,
    /// silently replaces the earlier entry instead of throwing. In the inline lists, the path
    /// "Date" appears twice, once with GreaterThanOrEqual and once with LessThanOrEqual, which
    /// gives two separate criteria that bound a range. Paths such as "ClientSet.Nom" are
    /// navigations from the entry's root type.
    /// </summary>
    private static readonly Dictionary<string, Entree> _map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ventes"] = new(typeof(SortieVenteSetBase), () =>
        [
            new FixedCriterionDefinition("ClientSet.Nom") { InitialOperator = SearchOperator.StartsWith },
            new FixedCriterionDefinition("ClientSet.Prenom") { InitialOperator = SearchOperator.StartsWith },
            new FixedCriterionDefinition("ClientSet.NSS") { InitialOperator = SearchOperator.StartsWith },
            new FixedCriterionDefinition("EmployeSet.Nom") { InitialOperator = SearchOperator.StartsWith },
            new FixedCriterionDefinition("(SortieVenteChifaSet).NumeroFacture") { InitialOperator = SearchOperator.StartsWith },
            new FixedCriterionDefinition("Date") { InitialOperator = SearchOperator.GreaterThanOrEqual },
            new FixedCriterionDefinition("Date") { InitialOperator = SearchOperator.LessThanOrEqual },
        ]),
        ["instances"] = new(typeof(SortieVenteChifaSet),
            () => Instances().GetFixedCriterionDefinitions()),
        ["rejets"] = new(typeof(SortieVenteChifaSet),
            () => Instances().GetFixedCriterionDefinitions()),
        ["ordonnancier"] = new(typeof(SortieVenteSetBase),
            () => new Modules.Sorties.Ventes.Ordonnancier.OrdonnancierFixedCriterionDefinitionsFactory().GetFixedCriterionDefinitions()),
        ["factures-vente"] = new(typeof(FactureVenteSet),
            () => new Modules.Sorties.FacturesVentes.FactureVenteFixedCriterionDefinitionsFactory().GetFixedCriterionDefinitions()),
        ["preparations"] = new(typeof(Preparation),
            () => new Modules.Sorties.Preparations.PreparationFixedCriterionDefinitionsFactory().GetFixedCriterionDefinitions()),
        ["lots-sorties"] = new(typeof(LigneSortieSet),
            () => new Modules.Sorties.LotsSorties.LotsSortiesFixedCriterionDefinitionsFactory().GetFixedCriterionDefinitions()),
        ["retours"] = new(typeof(LigneSortieSet),
            () => new Modules.Sorties.LotsSorties.LotsSortiesFixedCriterionDefinitionsFactory().GetFixedCriterionDefinitions()),
        ["clients"] = new(typeof(ClientSet),
            () => new Modules.Clients.ClientsFixedCriterionDefinitionFactory().GetFixedCriterionDefinitions()),
        ["credits-clients"] = new(typeof(ClientSet),
            () => new Modules.Clients.ClientsFixedCriterionDefinitionFactory().GetFixedCriterionDefinitions()),
        ["produits"] = new(typeof(ProduitSet),
            () => new Modules.Produits.ProduitsFixedCriterionDefinitionFactory().GetFixedCriterionDefinitions()),
        ["stock"] = new(typeof(StockSet),
            () => new Modules.Produits.Lots.StockFixedCriterionDefinitionsFactory().GetFixedCriterionDefinitions()),
        ["peremption"] = new(typeof(StockSet),
            () => new Modules.Produits.Lots.StockFixedCriterionDefinitionsFactory().GetFixedCriterionDefinitions()),
        ["entrees"] = new(typeof(EntreeFournisseurSet),
            () => new Modules.Stock.EntreesFournisseurs.EntreeFournisseurFixedCriterionDefinitionFactory().GetFixedCriterionDefinitions()),
        ["achats"] = new(typeof(EntreeSet),
            () => new Modules.Stock.JournalAchats.JournalAchatsFixedCriterionDefinitionFactory().GetFixedCriterionDefinitions()),
        ["regularisations"] = new(typeof(EntreeRegularisationSet),
            () => new Modules.Stock.Regularisation.RegularisationFixedCriterionDefinitionsFactory().GetFixedCriterionDefinitions()),
        ["inventaires-journal"] = new(typeof(InventairesSet),
            () => new Modules.Stock.Inventaires.InventairesFixedCriterionDefinitionsFactory().GetFixedCriterionDefinitions()),
        ["transferts"] = new(typeof(TransfertInterdepotSet),
            () => new Modules.Stock.TransfertsInterdepots.TransfertInterdepotFixedCriterionDefinitionsFactory().GetFixedCriterionDefinitions()),
        ["achats-client"] = new(typeof(BrinoVan.DomainModels.Models.EntreesAchatClientSet),
            () => new Modules.Stock.AchatsClient.AchatsClientFixedCriterionDefinitionsFactory().GetFixedCriterionDefinitions()),
        ["produits-abimes"] = new(typeof(SortieProduitsAbimesSet),
            () => new Modules.Stock.ProduitsCasses.ProduitsAbimesFixedCriterionDefinitionsFactory().GetFixedCriterionDefinitions()),
        ["produits-perimes"] = new(typeof(SortieProduitsPerimesSet),
            () => new Modules.Stock.ProduitsPerimes.ProduitsPerimesFixedCriterionDefinitionsFactory().GetFixedCriterionDefinitions()),
        ["echanges-envoyes"] = new(typeof(SortieEchangeEnvoyeSet),
            () =>
            [
                new FixedCriterionDefinition("PharmaciePartenaireSet.Nom") { InitialOperator = SearchOperator.StartsWith },
                new FixedCriterionDefinition("EmployeSet.Nom") { InitialOperator = SearchOperator.StartsWith },
                new FixedCriterionDefinition("Date") { InitialOperator = SearchOperator.GreaterThanOrEqual },
                new FixedCriterionDefinition("Date") { InitialOperator = SearchOperator.LessThanOrEqual },
            ]),
        ["echanges-recus"] = new(typeof(EntreesEchangeRecuSet),
            () => new Modules.Stock.Echanges.Recus.EchangesRecusFixedCriterionDefinitionFactory().GetFixedCriterionDefinitions()),
        ["soldes-echanges"] = new(typeof(PharmaciePartenaireSet),
            () => new Modules.Fournisseurs.Pharmacies.PharmaciePartenaireSetFixedCriterionDefinitionFactory().GetFixedCriterionDefinitions()),
        ["creances"] = new(typeof(EntreeFournisseurSet),
            () => new Modules.Fournisseurs.Creances.CreancesFixedCriterionDefinitionFactory().GetFixedCriterionDefinitions()),
        ["soldes-fournisseurs"] = new(typeof(FournisseurSet),
            () => new Modules.Fournisseurs.Prestataires.Fournisseurs.DalvoNo.Modules.Fournisseurs.Prestataires.FournisseurSetFixedCriterionDefinitionFactory().GetFixedCriterionDefinitions()),
        ["sessions"] = new(typeof(SessionSet),
            () => new Modules.Tresorie.JournalCaisses.Sessions.SessionFixedCriterionDefinitionsFactory().GetFixedCriterionDefinitions()),
        ["chifa-factures"] = new(typeof(Modules.CHIFA.Models.Facture),
            () => new Modules.CHIFA.Importation.FactureChifaFixedCriterionDefinitionFactory().GetFixedCriterionDefinitions()),
        ["chifa-bordereaux"] = new(typeof(Modules.CHIFA.Models.Bordereau),
            () => new Modules.CHIFA.Exploration.BordereauFixedCriterionDefinitionFactory().GetFixedCriterionDefinitions()),
        ["chifa-beneficiaires"] = new(typeof(Modules.CHIFA.Models.Beneficiaire),
            () => new Modules.CHIFA.Exploration.BeneficiaireFixedCriterionDefinitionFactory().GetFixedCriterionDefinitions()),
        ["chifa-cm"] = new(typeof(Modules.CHIFA.Models.FactureCm),
            () => new Modules.CHIFA.Exploration.FactureCmFixedCriterionDefinitionFactory().GetFixedCriterionDefinitions()),
        ["chifa-medicaments"] = new(typeof(Modules.CHIFA.Models.Medicament),
            () => new Modules.CHIFA.Exploration.MedicamentFixedCriterionDefinitionFactory().GetFixedCriterionDefinitions()),
    };

    /// <summary>
    /// Builds an instances factory around a vente-libre factory. Both "instances" and "rejets" call
    /// it, so those two keys always get the same definitions, and each call gets a new pair of
    /// factories.
    /// </summary>
    private static Modules.Sorties.Instances.InstancesFixedCriterionDefinitionsFactory Instances()
        => new(new Modules.Sorties.Ventes.VenteLibreFixedCriterionDefinitionsFactory());

    /// <summary>
    /// The null check comes first because Dictionary.ContainsKey throws ArgumentNullException on a
    /// null key, so a null resource returns false here.
    /// </summary>
    public static bool EstConnu(string ressource) => ressource is not null && _map.ContainsKey(ressource);

    /// <summary>
    /// A null resource is turned into an empty string, which matches no key in the table, so
    /// TryGetValue does not throw. On a miss, entree is left at its default of null despite the
    /// null-forgiving operator, so callers must check the returned bool before using it.
    /// </summary>
    public static bool TryGet(string ressource, out Entree entree) => _map.TryGetValue(ressource ?? "", out entree!);

    /// <summary>
    /// Runs the entry's delegate on every call, with nothing cached. For example,
    /// Definitions("VENTES") returns the seven inline definitions, while Definitions(null) or an
    /// unknown key returns an empty list instead of throwing.
    /// </summary>
    public static IReadOnlyList<FixedCriterionDefinition> Definitions(string ressource)
        => _map.TryGetValue(ressource ?? "", out var e) ? e.Definitions() : [];
}
