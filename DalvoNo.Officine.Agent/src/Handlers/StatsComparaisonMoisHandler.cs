/*
 * Answers the "stats.comparaisonMois" agent request by reading the month and year count, bounding
 * the history depth by the subscription floor date, and deriving a window of years that ends at
 * the current year. Four repository queries then run one after another; three go through
 * StatsAgentCommun.Sur with an empty default, and the units-sold one goes through
 * UgVenduesMapper.LireAsync. The yearly rows feed the summary series and the synthesis, and
 * everything is flattened into a single StatsComparaisonMoisDto.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Statistiques.ComparaisonMois;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Comparaison d'un mois calendaire sur N années — mirroir mobile de
/// <c>GET /api/stats/comparaison-mois</c>. Repository EXISTANT (1
/// connexion) ; source synthèse <b>agrégée</b> (topbar téléphone non encore
/// branchée — différé).
/// </summary>
public class StatsComparaisonMoisHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public StatsComparaisonMoisHandler(Func<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public string Methode => "stats.comparaisonMois";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var req = StatsAgentCommun.Lire(requete, () => new StatsComparaisonMoisRequest(null, null));

        // Même défaut que le web : historique maximal borné à 6 ans + abonnement.
        int anneeCourante = DateTime.Today.Year;
        // Depth starts at 6 and stays there when the floor date is null or its lookup throws.
        int profondeur = 6;
        try
        {
            var plancher = FormuleOfficine.DatePlancherBi();
            // Example: a floor in 2022 with the current year 2025 gives 2025 − 2022 + 1 = 4 years;
            // a floor year after the current year gives less than 1, which is raised to 1.
            if (plancher.HasValue)
                profondeur = Math.Min(6, Math.Max(1, anneeCourante - plancher.Value.Year + 1));
        }
        catch { /* plancher indisponible : garde-fou des 6 */ }

        // With a depth of 4 in 2025, the oldest allowed year is 2025 − 4 + 1 = 2022.
        int anneeMin = anneeCourante - profondeur + 1;
        // A null month or one outside 1..12 falls back to the previous calendar month, so a
        // January request defaults to December.
        int mois = req.Mois is >= 1 and <= 12 ? req.Mois.Value : DateTime.Today.AddMonths(-1).Month;
        // The default is min(3, depth), and any requested count is clamped to 1..depth, so 10 with
        // a depth of 4 becomes 4.
        int nbAnnees = Math.Clamp(req.NbAnnees ?? Math.Min(3, profondeur), 1, profondeur);
        int anneeMax = anneeCourante;
        // With anneeMax 2025 and nbAnnees 3, the window starts at 2023 and never goes earlier than
        // anneeMin.
        int anneeMinFenetre = Math.Max(anneeMin, anneeMax - nbAnnees + 1);

        var repo = new ComparaisonMoisRepository(_dbFactory);
        var data = await StatsAgentCommun.Sur(() => repo.GetComparaisonAsync(mois, anneeMinFenetre, anneeMax, ct),
            new List<ComparaisonAnnee>());
        var serie = ComparaisonMoisRepository.Synthetiser(data, mois);

        // Cross-table fournisseurs (borné en repository comme sur le web).
        var fournisseurs = await StatsAgentCommun.Sur(
            () => repo.GetFournisseursAsync(mois, data.Select(a => a.Annee).ToList(), 12, ct),
            new List<ComparaisonFournisseur>());

        // Card « En attente » : remise contextuelle à la période.
        var instances = await StatsAgentCommun.Sur(
            () => repo.GetInstancesEnAttenteAsync(mois,
                Enumerable.Range(anneeMinFenetre, anneeMax - anneeMinFenetre + 1).ToList(), ct),
            new Modules.Statistiques.Shared.InstancesEnAttenteCa());

        // KPI unités vendues (UG + stock venant de Chifa.dbo). Dégradé gracieux.
        var ugVendues = await UgVenduesMapper.LireAsync(() => repo.GetUgVenduesAsync(mois,
            Enumerable.Range(anneeMinFenetre, anneeMax - anneeMinFenetre + 1).ToList(), ct));

        var synthese = StatsSyntheseMapper.Construire(() =>
            ComparaisonMoisSynthese.Construire(data, serie, mois, DateTime.Today, true));

        // MoisFr[mois - 1] stays in range because mois is always 1..12; each supplier keeps only
        // the CA of its cells.
        return new StatsComparaisonMoisDto(
            mois, ComparaisonMoisRepository.MoisFr[mois - 1], nbAnnees, profondeur,
            new ComparaisonMoisSerieDto(serie.Periode, serie.NbAnnees, serie.CaPremier, serie.CaDernier,
                serie.EvolutionGlobaleCa, serie.CroissanceAnnuelleMoyenne),
            data.Select(a => new ComparaisonMoisAnneeDto(
                a.Annee, a.Libelle ?? "", a.CA, a.CoutAchat, a.Unites, a.NbLignes, a.NbJoursActifs, a.NbVentes,
                a.CaLibre, a.CaChifa, a.CaPreparation, a.CaMedicament, a.CaParapharmacie, a.CaIngredient,
                a.EvolutionCa, a.EvolutionMarge, a.EvolutionNbVentes, a.EvolutionPanier)).ToList(),
            synthese,
            fournisseurs.Select(f => new ComparaisonFournisseurDto(
                f.Fournisseur, f.Cellules.Select(c => c.CA).ToList(), f.Evolution)).ToList(),
            new InstancesEnAttenteStatDto(instances.Nb, instances.Montant),
            ugVendues);
    }
}
