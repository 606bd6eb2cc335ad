using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using DalvoNo.Core.Searching;
using DalvoNo.Officine.Agent.Handlers;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Recherche;

/// <summary>
/// Recherche avancée de l'écran mobile, sur le moteur de recherche du poste (<c>DalvoNo.Core.Searching</c>) :
/// le schéma d'une ressource (ses champs préréglés, <see cref="RechercheRegistry"/>) et l'application des
/// critères saisis (<c>CriteresJson</c>, une liste de <see cref="CritereRecherche"/>) à une requête.
/// </summary>
public static class RechercheAvancee
{
    /// <summary>
    /// Applies each criterion in turn (AND between criteria, as the mobile screen has no AND/OR
    /// choice). Only the paths offered by the resource's definitions are accepted; a definition's
    /// OrAlsoPropertyPaths are ORed with its path, and a fixed operator or value of the definition
    /// wins over the one sent. A blank or empty list leaves the query unchanged.
    /// </summary>
    public static IQueryable<T> Appliquer<T>(IQueryable<T> requete, IReadOnlyList<FixedCriterionDefinition> definitions,
        string? criteresJson) where T : class
    {
        if (string.IsNullOrWhiteSpace(criteresJson)) return requete;
        List<CritereRecherche>? criteres;
        try { criteres = JsonSerializer.Deserialize<List<CritereRecherche>>(criteresJson, WireJson.Options); }
        catch (JsonException ex) { throw new ErreurMetierException("critere_invalide", "Critères de recherche illisibles : " + ex.Message); }

        foreach (var critere in criteres ?? [])
        {
            var candidates = definitions.Where(d => string.Equals(d.PropertyPath, critere.Chemin, StringComparison.OrdinalIgnoreCase)).ToList();
            if (candidates.Count == 0)
                throw new ErreurMetierException("critere_invalide", $"Champ de recherche non proposé : {critere.Chemin}.");
            var operateur = Operateur(critere.Operateur);
            // Two definitions may share a path (a date from / to): the one with the operator sent is taken.
            var definition = candidates.FirstOrDefault(d => d.InitialOperator == operateur) ?? candidates[0];
            if (definition.IsOperatorFixed) operateur = definition.InitialOperator;
            object? valeur = definition.IsValueFixed ? definition.InitialValue : critere.Valeur;

            try
            {
                var predicat = Predicat<T>(definition.PropertyPath, operateur, valeur);
                foreach (var autre in definition.OrAlsoPropertyPaths ?? [])
                    if (!string.IsNullOrEmpty(autre))
                        predicat = PredicateBuilder.OrElse(predicat, Predicat<T>(autre, operateur, valeur));
                requete = requete.Where(predicat);
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException)
            {
                throw new ErreurMetierException("critere_invalide", $"Critère « {critere.Chemin} » inapplicable : {ex.Message}");
            }
        }
        return requete;
    }

    /// <summary>The searchable fields of a resource, from its definitions; a path that does not resolve on the root type is left out.</summary>
    public static SchemaRecherche ConstruireSchema(string ressource, Type typeRacine, IReadOnlyList<FixedCriterionDefinition> definitions)
    {
        var champs = new List<ChampRecherche>();
        foreach (var d in definitions)
        {
            var noeud = ModelPropertyScanner.BuildNodeFromPath(typeRacine, d.PropertyPath);
            if (noeud is null) continue;
            var type = Nullable.GetUnderlyingType(noeud.PropertyType) ?? noeud.PropertyType;
            var operateurs = SearchOperatorHelper.GetApplicableOperators(noeud.PropertyType).Select(Operateur).ToList();
            var initial = Operateur(d.InitialOperator);
            if (operateurs.Count > 0 && !operateurs.Contains(initial)) initial = operateurs[0];
            champs.Add(new ChampRecherche(d.PropertyPath, noeud.UIDisplayName, Editeur(type), operateurs, initial,
                d.IsOperatorFixed, d.IsValueFixed, type.IsEnum ? Choix(type) : null, noeud.UIMaxLength));
        }
        return new SchemaRecherche(ressource, champs);
    }

    /// <summary>
    /// The search engine's own predicate for one path (what WhereDeep puts in its Where), so that
    /// several paths can be ORed; a DateOnly value is parsed here, the engine converts the other types.
    /// </summary>
    private static Expression<Func<T, bool>> Predicat<T>(string chemin, SearchOperator operateur, object? valeur) where T : class
    {
        if (valeur is string texte && ModelPropertyScanner.BuildNodeFromPath(typeof(T), chemin) is { } noeud
            && (Nullable.GetUnderlyingType(noeud.PropertyType) ?? noeud.PropertyType) == typeof(DateOnly))
            valeur = DateOnly.Parse(texte, CultureInfo.InvariantCulture);
        var filtre = Enumerable.Empty<T>().AsQueryable().WhereDeep(chemin, operateur, valeur!);
        var where = (MethodCallExpression)filtre.Expression;
        return (Expression<Func<T, bool>>)((UnaryExpression)where.Arguments[1]).Operand;
    }

    private static SearchOperator Operateur(OperateurRecherche o) => o switch
    {
        OperateurRecherche.Equals => SearchOperator.Equals,
        OperateurRecherche.NotEquals => SearchOperator.NotEquals,
        OperateurRecherche.Contains => SearchOperator.Contains,
        OperateurRecherche.StartsWith => SearchOperator.StartsWith,
        OperateurRecherche.EndsWith => SearchOperator.EndsWith,
        OperateurRecherche.GreaterThan => SearchOperator.GreaterThan,
        OperateurRecherche.GreaterThanOrEqual => SearchOperator.GreaterThanOrEqual,
        OperateurRecherche.LessThan => SearchOperator.LessThan,
        OperateurRecherche.LessThanOrEqual => SearchOperator.LessThanOrEqual,
        OperateurRecherche.IsNull => SearchOperator.IsNull,
        OperateurRecherche.IsNotNull => SearchOperator.IsNotNull,
        _ => throw new ErreurMetierException("critere_invalide", $"Opérateur de recherche inconnu : {o}."),
    };

    private static OperateurRecherche Operateur(SearchOperator o) => o switch
    {
        SearchOperator.Equals => OperateurRecherche.Equals,
        SearchOperator.NotEquals => OperateurRecherche.NotEquals,
        SearchOperator.Contains => OperateurRecherche.Contains,
        SearchOperator.StartsWith => OperateurRecherche.StartsWith,
        SearchOperator.EndsWith => OperateurRecherche.EndsWith,
        SearchOperator.GreaterThan => OperateurRecherche.GreaterThan,
        SearchOperator.GreaterThanOrEqual => OperateurRecherche.GreaterThanOrEqual,
        SearchOperator.LessThan => OperateurRecherche.LessThan,
        SearchOperator.LessThanOrEqual => OperateurRecherche.LessThanOrEqual,
        SearchOperator.IsNull => OperateurRecherche.IsNull,
        _ => OperateurRecherche.IsNotNull,
    };

    /// <summary>Same editor choice as the desktop's search criterion (SearchCriterion.EditorKind).</summary>
    private static EditeurRecherche Editeur(Type t)
    {
        if (t.IsEnum) return EditeurRecherche.Enum;
        if (t == typeof(bool)) return EditeurRecherche.Boolean;
        if (t == typeof(DateTime) || t == typeof(DateTimeOffset) || t == typeof(DateOnly)) return EditeurRecherche.Date;
        if (t == typeof(decimal) || t == typeof(double) || t == typeof(float) || t == typeof(int) || t == typeof(uint)
            || t == typeof(long) || t == typeof(ulong) || t == typeof(short) || t == typeof(ushort) || t == typeof(byte) || t == typeof(sbyte))
            return EditeurRecherche.Numeric;
        return EditeurRecherche.Text;
    }

    /// <summary>An enum's values: the .NET name as value, its [Description] (else the name) as label.</summary>
    private static IReadOnlyList<ChoixEnum> Choix(Type typeEnum) =>
        typeEnum.GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => new ChoixEnum(f.Name, f.GetCustomAttribute<DescriptionAttribute>()?.Description ?? f.Name))
            .ToList();
}
