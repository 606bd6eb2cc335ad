/*
 * Turns raw AI text into typed results. Nettoyer strips a Markdown code fence, Lire deserializes
 * with lenient options, and LireTableau handles a top-level array. JSON parse failures are
 * reported in the result's error text rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalvoNo.Modules.Core.AI;

public static class ReponseJsonIA
{
    /// <summary>
    /// Lenient reading: property names are case-insensitive, and numbers given as strings,
    /// NaN/Infinity literals, trailing commas and comments are all accepted.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>
    /// For "```json\n{...}\n```", the first line, fence tag included, is dropped and the closing
    /// fence is cut, leaving {...}. Text that does not start with a fence is only trimmed.
    /// </summary>
    public static string Nettoyer(string brut)
    {
        string texte = (brut ?? string.Empty).Trim();
        if (!texte.StartsWith("```", StringComparison.Ordinal)) return texte;

        int finPremiereLigne = texte.IndexOf('\n');
        if (finPremiereLigne >= 0)
        {
            texte = texte.Substring(finPremiereLigne + 1);
        }
        if (texte.EndsWith("```", StringComparison.Ordinal))
        {
            texte = texte.Substring(0, texte.Length - 3);
        }
        return texte.Trim();
    }

    public static AiAnalysisResult<T> Lire<T>(string brut)
    {
        string json = Nettoyer(brut);
        if (string.IsNullOrWhiteSpace(json))
        {
            return new AiAnalysisResult<T>(default, string.Empty, "Réponse vide de l'IA.");
        }

        try
        {
            // Only the first character decides: a leading bracket sends the text to array
            // handling.
            if (json[0] == '[')
            {
                return LireTableau<T>(json);
            }

            T resultat = JsonSerializer.Deserialize<T>(json, Options);
            return new AiAnalysisResult<T>(resultat, json, resultat == null ? "Désérialisation a renvoyé null." : null);
        }
        catch (JsonException ex)
        {
            return new AiAnalysisResult<T>(default, json, ex.Message);
        }
    }

    private static AiAnalysisResult<T> LireTableau<T>(string json)
    {
        var elements = (JsonSerializer.Deserialize<List<T>>(json, Options) ?? new List<T>())
            .Where(m => m != null)
            .ToList();

        if (elements.Count == 0)
        {
            return new AiAnalysisResult<T>(default, json, "L'IA a renvoyé un tableau vide.");
        }
        if (elements.Count == 1)
        {
            return new AiAnalysisResult<T>(elements[0], json, null);
        }
        // Several items are merged only when the item type implements IFragmentsIA<T>, and only
        // the first item is checked. Aggregate folds from the left, so three items a, b, c give (a
        // merged with b) merged with c.
        if (elements[0] is not IFragmentsIA<T>)
        {
            return new AiAnalysisResult<T>(default, json, $"L'IA a renvoyé {elements.Count} objets au lieu d'un seul.");
        }

        T fusion = elements.Aggregate((a, b) => ((IFragmentsIA<T>)a).FusionnerAvec(b));
        return new AiAnalysisResult<T>(fusion, json, null);
    }
}
