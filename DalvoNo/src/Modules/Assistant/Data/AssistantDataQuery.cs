using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DalvoNo.Models;

namespace DalvoNo.Modules.Assistant.Data;

/// <summary>
/// Paramètre attendu par une requête de données de l'assistant
/// </summary>
public sealed record ParametreRequete(string Nom, string Description, bool Obligatoire = false);

/// <summary>
/// Requête de données en lecture seule.
/// Aucun SQL libre : seules ces requêtes paramétrées, nommées, autorisées sont exécutées.
/// Les réponses agrègent ou retournent des fiches sûres, sans exposer le côté SQL.
/// </summary>
public sealed class AssistantDataQuery
{
    public string Id { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Ressource { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "Read", so a query that names no action requires read permission on its
    /// Ressource.
    /// </summary>
    public string ActionRequise { get; init; } = "Read";

    /// <summary>Permission affichée, <c>ressource:action</c>.</summary>
    public string PermissionAffichee => $"{Ressource}:{ActionRequise}";

    public IReadOnlyList<ParametreRequete> Parametres { get; init; } = System.Array.Empty<ParametreRequete>();

    /// <summary>
    /// Executer is declared non-null but has no default delegate, so every query must set it in its
    /// initializer or the first call throws NullReferenceException.
    /// </summary>
    public Func<AppDbContext, IReadOnlyDictionary<string, string>, Task<ResultatDonnees>> Executer { get; init; } = null!;
}

/// <summary>
/// Résultat borné d'une requête : agrégats ou fiches sûres, jamais de SQL ni de colonnes internes.
/// </summary>
public sealed class ResultatDonnees
{
    /// <summary>
    /// Only Faits decides emptiness: a result with a Titre or Note but no facts still counts as
    /// empty.
    /// </summary>
    public bool EstVide => Faits.Count == 0;
    public string Titre { get; init; } = string.Empty;
    public IReadOnlyList<string> Faits { get; init; } = System.Array.Empty<string>();
    public string Note { get; init; } = string.Empty;

    /// <summary>
    /// Builds an empty result whose EstVide is always true, keeping the title and an optional note
    /// to explain why nothing was found.
    /// </summary>
    public static ResultatDonnees Aucun(string titre, string note = "") =>
        new() { Titre = titre, Faits = System.Array.Empty<string>(), Note = note };
}
