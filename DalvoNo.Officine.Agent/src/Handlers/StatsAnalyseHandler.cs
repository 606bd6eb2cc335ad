/*
 * Answers a custom sales-cube analysis request. It reads an optional JSON payload, turns its text
 * fields into a cube filter with enum defaults and parsed lists, then runs the cube query and the
 * supplier listing concurrently, each with a fallback value. The cube result is summarised by the
 * synthesis builders and flattened into a DTO. A "Sans fournisseur" entry keyed by the empty Guid
 * is appended to the supplier list.
 */
using System.Text.Json;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using DalvoNo.Modules.Statistiques.Analyse;
using DalvoNo.Modules.Statistiques.Query;
using DalvoNo.Modules.Statistiques.Synthese;
using DalvoNo.Modules.Statistiques.Comptabilite;
using DalvoNo.Modules.Statistiques.Controles;
using DalvoNo.Modules.Statistiques.GrandLivre;
using de = DalvoNo.Officine.Agent.Handlers.StatsAgentCommun;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Analyse personnalisée : cube de ventes + composantes + ventilations +
/// analyse (fournisseurs pour le filtre). Reconstruit la synthèse du cube via les
/// mêmes classes pures que le poste.</summary>
public class StatsAnalyseHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public StatsAnalyseHandler(Func<AppDbContext> dbFactory) { _dbFactory = dbFactory; }
    public string Methode => "stats.analyse";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A blank payload is replaced by the JSON literal "null", which deserialises to null. It
        // then falls through to a request with every field null, so each default below applies.
        var req = JsonSerializer.Deserialize<AnalyseCubeRequest>(string.IsNullOrWhiteSpace(requete.PayloadJson) ? "null" : requete.PayloadJson, WireJson.Options)
            ?? new AnalyseCubeRequest(null, null, null, null, null, null, null, null, null, null, null);
        var (du, au) = de.Periode(req.Du, req.Au);
        var filtre = new FiltreCube
        {
            DuDateKey = CubeQuery.DateKey(du),
            AuDateKey = CubeQuery.DateKey(au),
            Granularite = Choix(req.Granularite, Granularite.Mois),
            Mesure = Choix(req.Mesure, MesureCube.CA),
            AxeLigne = Choix(req.AxeLigne, DimensionCube.CategorieProduit),
            AxeColonne = Choix(req.AxeColonne, DimensionCube.Temps),
            Canaux = Csv(req.Canaux),
            Organismes = Csv(req.Organismes),
            Categories = Csv(req.Categories),
            Origines = Csv(req.Origines),
            Fournisseurs = Guids(req.Fournisseurs),
        };
        // Both tasks are started here before anything is awaited. An empty CubeResultat and an
        // empty supplier list are the fallbacks handed to the de alias helper.
        var cubeT = de.Sur(() => new CubeQuery(_dbFactory).ExecuteAsync(filtre, ct), new CubeResultat());
        var fournT = de.Sur(() => new AnalyseRepository(_dbFactory).ListerFournisseursAsync(ct),
                             new List<(Guid, string)>());
        // Awaiting both tasks first means the .Result reads below return already-completed values
        // instead of blocking.
        await Task.WhenAll(cubeT, fournT);
        var res = cubeT.Result;
        // When no option matches the chosen measure, the label defaults to "Chiffre d'affaires".
        var mesureLibelle = OptionsAnalyse.Mesures.FirstOrDefault(o => o.Valeur == filtre.Mesure)?.Libelle ?? "Chiffre d'affaires";
        var synthese = StatsSyntheseMapper.Construire(() =>
            AnalyseSynthese.Construire(res, filtre.Mesure, mesureLibelle, filtre.AxeLigne,
                filtre.AxeColonne, filtre.Granularite, du, au, DateTime.Today));
        // Enum values are sent as their names, and cells, series points, components and breakdowns
        // are copied into wire DTOs. Supplier Guids become strings, so the appended sentinel reads
        // as the all-zero Guid text.
        var dto = new AnalyseCubeDto(
            DateOnly.FromDateTime(du), DateOnly.FromDateTime(au),
            filtre.Mesure.ToString(), filtre.Granularite.ToString(),
            filtre.AxeLigne.ToString(), filtre.AxeColonne.ToString(),
            res.Lignes, res.Colonnes,
            res.Cellules.Select(c => new CelluleCubeDto(c.Ligne, c.Colonne, c.Valeur)).ToList(),
            res.Serie.Points.Select(p => new PointCubeDto(p.Cle, p.Label, p.Valeur)).ToList(),
            res.Composantes.Select(c => new ComposanteCubeDto(c.Nom, c.Montant)).ToList(),
            res.Ventilations.Select(v => new VentilationCubeDto(v.Dimension, v.Libelle,
                v.Postes.Select(p => new ComposanteCubeDto(p.Nom, p.Montant)).ToList())).ToList(),
            res.Total, res.TotalCA, res.TotalCoutAchat, res.TotalMarge, res.TotalMajoration,
            res.TotalFae, res.TotalNbLignes, synthese,
            fournT.Result.Select(f => new AnalyseFournisseurDto(f.Item1.ToString(), f.Item2))
                  .Append(new AnalyseFournisseurDto(Guid.Empty.ToString(), "Sans fournisseur")).ToList());
        return dto;
    }

    /// <summary>
    /// Parsing ignores case, so "mois" yields Granularite.Mois. A null or unrecognised value yields
    /// the fallback. Enum.TryParse also accepts numeric text, even for values that are not defined.
    /// </summary>
    private static T Choix<T>(string? valeur, T repli) where T : struct
        => Enum.TryParse<T>(valeur, true, out var v) ? v : repli;

    /// <summary>
    /// Unparsable entries are dropped silently. For example, "x, &lt;valid guid&gt;" gives one
    /// Guid. When nothing parses, the result is null rather than an empty array, matching Csv.
    /// </summary>
    private static IReadOnlyList<Guid>? Guids(string? valeur)
        => Csv(valeur) is { } l
            ? l.Select(s => Guid.TryParse(s, out var g) ? (Guid?)g : null).Where(g => g.HasValue).Select(g => g!.Value).ToArray() is { Length: > 0 } a ? a : null
            : null;

    /// <summary>
    /// Splits on commas, trims each piece and drops empty ones. " a , ,b" gives ["a","b"], while
    /// ",," or a blank input gives null.
    /// </summary>
    private static IReadOnlyList<string>? Csv(string? valeur)
        => string.IsNullOrWhiteSpace(valeur)
           ? null
           : valeur.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } a ? a : null;
}
