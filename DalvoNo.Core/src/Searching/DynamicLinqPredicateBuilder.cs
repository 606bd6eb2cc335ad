using System.Text;
using System.Text.RegularExpressions;

namespace DalvoNo.Core.Searching;

/// <summary>
/// Transforme une condition de recherche typée (<see cref="SearchOperator"/> +
/// valeur + chemin de propriété) en fragment de prédicat compatible avec
/// l'API Dynamic Linq.
///
/// Sortie typique : <c>"LastName.StartsWith(@0)"</c> avec <c>["Exemple"]</c>
/// en paramètres. Gère aussi les segments de type dérivé dans le chemin.
/// </summary>
public static class DynamicLinqPredicateBuilder
{
    /// <summary>
    /// Construit un fragment de prédicat et la liste de ses paramètres.
    /// </summary>
    /// <param name="propertyPath">Chemin propriété (ex. <c>Patient.LastName</c>).</param>
    /// <param name="searchOperator">Opérateur typé.</param>
    /// <param name="value">Valeur — peut être null pour IsNull/IsNotNull.</param>
    /// <param name="rootParameterName">Alias de table ou parametre racine utilise dans la requete.</param>
    /// <param name="startingParameterIndex">Index dans la liste de paramètres.</param>
    /// <returns>(fragment SQL-like, paramètres à passer dans l'ordre)</returns>
    public static (string Predicate, List<object?> Parameters) BuildPredicateString(
        string propertyPath,
        SearchOperator searchOperator,
        object? value,
        string rootParameterName = "it",
        int startingParameterIndex = 0)
    {
        var parameters = new List<object?>();
        string predicate = BuildPredicate(propertyPath, searchOperator, value, parameters, rootParameterName, startingParameterIndex, out _);
        return (predicate, parameters);
    }

    private static string BuildPredicate(
        string propertyPath,
        SearchOperator op,
        object? value,
        List<object?> parameters,
        string rootParameterName,
        int startingParameterIndex,
        out int parametersConsumed)
    {
        // Stays 0 for IsNull and IsNotNull, which add no parameter; every other operator adds
        // exactly one.
        parametersConsumed = 0;

        // Décompose le chemin avec segments dérivés.
        string[] segments = propertyPath.Split('.');
        var path = new StringBuilder();

        for (int i = 0; i < segments.Length; i++)
        {
            string segment = segments[i];
            string baseSegment = segment;
            string? derivedTypeName = null;
            // A segment holds a derived type when it contains the start separator and ends with
            // the end separator; a segment with only one of them is appended as a plain property
            // name.
            int genericStart = segment.IndexOf(ModelPropertyScanner.DerivedTypePathSeparatorStart, StringComparison.Ordinal);
            if (genericStart >= 0 && segment.EndsWith(ModelPropertyScanner.DerivedTypePathSeparatorEnd))
            {
                // A segment that begins with the separator casts the path built so far, or the
                // root when nothing precedes it, then the loop stops, so any later segments of the
                // path are ignored.
                if (genericStart == 0)
                {
                    // Segment dérivé appliqué à ce qui précède dans le chemin.
                    int closingQuoteIndex = segment.IndexOf(ModelPropertyScanner.DerivedTypePathSeparatorEnd);
                    derivedTypeName = segment.Substring(1, closingQuoteIndex - 1);
                    baseSegment = segment.Substring(closingQuoteIndex + 1).TrimStart('.');
                    string previous = path.Length == 0 ? rootParameterName : path.ToString();
                    path.Clear();
                    if (string.IsNullOrEmpty(baseSegment))
                    {
                        path.Append($"{ModelPropertyScanner.DerivedTypeCastFunctionName}({previous}{derivedTypeName}{ModelPropertyScanner.DerivedTypePathSeparatorEnd})");
                        break;
                    }

                    path.Append($"{ModelPropertyScanner.DerivedTypeCastFunctionName}({previous}{derivedTypeName}{ModelPropertyScanner.DerivedTypePathSeparatorEnd}.{baseSegment}");
                    break;
                }

                // Segment dérivé en milieu de chemin.
                baseSegment = segment.Substring(0, genericStart);
                // Takes the text between the two separators, assuming each is one character long
                // (the name's length is the segment length minus the prefix and both separators).
                derivedTypeName = segment.Substring(genericStart + 1, segment.Length - genericStart - 2);
                if (path.Length > 0)
                {
                    path.Append('.');
                }
                path.Append($"{baseSegment}{ModelPropertyScanner.DerivedTypePathSeparatorStart}{derivedTypeName}{ModelPropertyScanner.DerivedTypePathSeparatorEnd}");
            }
            else
            {
                if (path.Length > 0)
                {
                    path.Append('.');
                }
                path.Append(baseSegment);
            }
        }

        string memberPath = rootParameterName;
        if (path.Length > 0)
        {
            // A cast that already starts from the root must not be prefixed with the root a second
            // time.
            if (path.ToString().StartsWith(ModelPropertyScanner.DerivedTypeCastFunctionName + "(" + rootParameterName))
            {
                memberPath = path.ToString();
            }
            else
            {
                memberPath = $"{rootParameterName}.{path.ToString()}";
            }
        }
        // An empty path means the condition applies to the root parameter itself.
        if (string.IsNullOrEmpty(propertyPath) && !string.IsNullOrEmpty(rootParameterName))
        {
            memberPath = rootParameterName;
        }

        // Null-checks sans paramètre.
        if (op == SearchOperator.IsNull)
        {
            return $"{memberPath} == null";
        }
        if (op == SearchOperator.IsNotNull)
        {
            return $"{memberPath} != null";
        }

        // Pour Contains / StartsWith / EndsWith, une valeur nulle devient une
        // chaine vide.
        object? safeValue = value;
        if ((op == SearchOperator.Contains
             || op == SearchOperator.StartsWith
             || op == SearchOperator.EndsWith)
            && value is null)
        {
            // A null value becomes an empty string, so the method call always receives a string
            // argument.
            safeValue = string.Empty;
        }
        else if ((op == SearchOperator.Contains
                  || op == SearchOperator.StartsWith
                  || op == SearchOperator.EndsWith)
                 && value is not string)
        {
            // Convert toutes les valeurs non-string en string
            // (les opérateurs Contains etc. exigent string côté Dynamic Linq).
            safeValue = value.ToString();
        }

        // The index is offset by startingParameterIndex so the fragment can be appended to a
        // parameter list that already has entries; with 2 existing parameters the reference is
        // "@2".
        string parameterReference = $"@{startingParameterIndex + parameters.Count}";
        parameters.Add(safeValue);
        parametersConsumed = 1;

        // An operator with no case here throws only after its value has been added to parameters.
        return op switch
        {
            SearchOperator.Equals => $"{memberPath} == {parameterReference}",
            SearchOperator.NotEquals => $"{memberPath} != {parameterReference}",
            SearchOperator.Contains => $"{memberPath}.Contains({parameterReference})",
            SearchOperator.StartsWith => $"{memberPath}.StartsWith({parameterReference})",
            SearchOperator.EndsWith => $"{memberPath}.EndsWith({parameterReference})",
            SearchOperator.GreaterThan => $"{memberPath} > {parameterReference}",
            SearchOperator.GreaterThanOrEqual => $"{memberPath} >= {parameterReference}",
            SearchOperator.LessThan => $"{memberPath} < {parameterReference}",
            SearchOperator.LessThanOrEqual => $"{memberPath} <= {parameterReference}",
            _ => throw new ArgumentOutOfRangeException(nameof(op), op, "Unsupported SearchOperator for string expression"),
        };
    }

    /// <summary>
    /// Combine deux prédicats par AND et réindexe les paramètres de droite.
    /// </summary>
    /// <param name="left">Prédicat de gauche.</param>
    /// <param name="right">Prédicat de droite.</param>
    /// <returns>Prédicat combiné.</returns>
    public static (string Predicate, List<object?> Parameters) And(
        (string Predicate, List<object?> Parameters) left,
        (string Predicate, List<object?> Parameters) right)
    {
        // An empty side is treated as "no condition": the other side is returned unchanged,
        // without its own parameters being renumbered.
        if (string.IsNullOrEmpty(left.Predicate))
        {
            return right;
        }
        if (string.IsNullOrEmpty(right.Predicate))
        {
            return left;
        }

        var combinedParameters = new List<object?>(left.Parameters);
        // Right-hand references are shifted by the left count; with 2 left parameters, "@0" on the
        // right becomes "@2", matching its position in the combined list.
        string rightPredicate = ReindexPredicate(right.Predicate, left.Parameters.Count);
        combinedParameters.AddRange(right.Parameters);

        // The parentheses keep precedence right when the result is combined again with a different
        // operator.
        return ($"({left.Predicate} AND {rightPredicate})", combinedParameters);
    }

    /// <summary>
    /// Combine deux prédicats par OR et réindexe les paramètres de droite.
    /// </summary>
    /// <param name="left">Prédicat de gauche.</param>
    /// <param name="right">Prédicat de droite.</param>
    /// <returns>Prédicat combiné.</returns>
    public static (string Predicate, List<object?> Parameters) Or(
        (string Predicate, List<object?> Parameters) left,
        (string Predicate, List<object?> Parameters) right)
    {
        if (string.IsNullOrEmpty(left.Predicate))
        {
            return right;
        }
        if (string.IsNullOrEmpty(right.Predicate))
        {
            return left;
        }

        var combinedParameters = new List<object?>(left.Parameters);
        string rightPredicate = ReindexPredicate(right.Predicate, left.Parameters.Count);
        combinedParameters.AddRange(right.Parameters);

        return ($"({left.Predicate} OR {rightPredicate})", combinedParameters);
    }

    private static string ReindexPredicate(string predicate, int parameterOffset)
    {
        if (parameterOffset == 0)
        {
            return predicate;
        }

        // Every "@digits" is shifted, including any that appear inside the predicate text itself,
        // so the predicate must contain no other "@digits" sequences.
        return Regex.Replace(
            predicate,
            @"@(\d+)",
            match => $"@{int.Parse(match.Groups[1].Value) + parameterOffset}");
    }
}
