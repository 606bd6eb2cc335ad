using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Taches;

/// <summary>
/// La logique de l'assistant : les consignes données à Ollama et la lecture de ses réponses.
///
/// Le bilan du soir est écrit par le code : chaque phrase contient un chiffre vrai.
/// Ollama ne sert qu'à reformuler — donc il peut être éteint sans que le bilan disparaisse.
///
/// Les conseils personnels, eux, viennent d'Ollama.
/// </summary>
public static class AssistantTaches
{
    /// <summary>Ce phrasé suffit : le secrétaire ne reformule pas, il récapitule.</summary>
    public static string PromptCompteRendu(string compteRendu) => new StringBuilder()
        .AppendLine("Tu es le pharmacien titulaire d'une officine algérienne. Voici le bilan des tâches de ton équipe aujourd'hui.")
        .AppendLine("Écris UNE SEULE phrase de synthèse en français (25 mots au plus), factuelle et bienveillante :")
        .AppendLine("ce qui a bien avancé, et ce qu'il faut reprendre demain en priorité. N'invente AUCUN chiffre ni aucun nom absent du bilan.")
        .AppendLine("Réponds par la phrase seule, sans guillemets ni préambule.")
        .AppendLine()
        .AppendLine("BILAN :")
        .AppendLine(compteRendu)
        .ToString();

    /// <summary>
    /// Le conseil personnel. On lui donne les tâches précises pour qu'il sache par quoi
    /// commencer, et on lui interdit d'inventer : un titulaire qui voit « vérifiez le frigo »
    /// alors que ce n'est pas une tâche perd confiance pour de bon.
    /// </summary>
    public static string PromptConseil(string prenom, IReadOnlyCollection<TacheLigne> taches)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Tu es le pharmacien titulaire d'une officine algérienne et tu accueilles un membre de ton équipe à sa prise de poste.");
        sb.AppendLine($"Il s'appelle {prenom}. Voici ses tâches, dans l'ordre de priorité calculé par le logiciel :");
        // Only the first twelve tasks are listed, which keeps the prompt short; the caller's
        // priority order decides which twelve.
        foreach (var t in taches.Take(12))
        {
            // A priority of 2 or more is marked URGENTE, the same threshold the login briefing
            // uses to count urgent tasks.
            sb.AppendLine($"- {(t.Priorite >= 2 ? "URGENTE : " : "")}{t.Titre}" +
                          $" ({(t.APrendre ? "à prendre" : t.StatutLibelle)}" +
                          $"{(t.EnRetard ? ", en retard" : "")}" +
                          $"{(t.Echeance is { } e ? $", échéance {e:dd/MM HH:mm}" : "")})");
        }
        sb.AppendLine();
        sb.AppendLine("Écris-lui DEUX phrases au plus, en français simple : par quoi commencer et pourquoi. Ne change pas l'ordre");
        sb.AppendLine("des priorités, n'invente aucune tâche, aucun chiffre, aucun nom. Pas de conseil médical.");
        sb.AppendLine("Réponds UNIQUEMENT par un objet JSON : { \"texte\": \"tes deux phrases\" }");
        return sb.ToString();
    }

    /// <summary>Format imposé au modèle par la consigne : la phrase seule.</summary>
    public sealed class ConseilIA
    {
        /// <summary>
        /// The name matches the JSON key the prompt asks for, { "texte": ... }.
        /// </summary>
        [JsonPropertyName("texte")] public string? Texte { get; set; }
    }

    /// <summary>
    /// La phrase au brouillon. Un modèle de cette taille ajoute parfois des guillemets, un
    /// « Bien sûr ! » ou répète la question : on coupe pour n'afficher que la phrase.
    /// Rien ne dit que la sortie est fiable ; on vérifie.
    /// </summary>
    public static string? NettoyerPhrase(string? texte)
    {
        if (string.IsNullOrWhiteSpace(texte)) return null;
        // Trim runs again after the quotes come off, so spaces inside the quotes are removed too.
        var t = texte.Trim().Trim('"', '«', '»', '`', ' ');
        // A reply that is still JSON or a list after trimming is rejected instead of being shown
        // as a sentence.
        if (t.StartsWith("{") || t.StartsWith("[")) return null;
        // Line breaks become single spaces, so a reply over several lines is shown on one line.
        t = string.Join(" ", t.Split(new[] { '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries)).Trim();
        if (t.Length > 400)
        {
            // The reply is cut to 400 characters and an ellipsis is added, so at most 401
            // characters are returned.
            t = t[..400].TrimEnd() + "…";
        }
        return t;
    }

    /// <summary>Un employé actif, à qui une tâche peut être adressée.</summary>
    public sealed record EmployeConnu(int Id, string Prenom, string Nom)
    {
        public string NomComplet => $"{Prenom} {Nom}".Trim();
    }

    /// <summary>Les employés actifs, par prénom — pour que l'opérateur lise la liste.</summary>
    public static async Task<List<EmployeConnu>> EmployesActifsAsync(Func<AppDbContext> db)
    {
        await using var ctx = db();
        return await ctx.Set<EmployeSet>()
            .AsNoTracking()
            .Where(e => e.Actif)
            .OrderBy(e => e.Prenom)
            .Select(e => new EmployeConnu(e.Id, e.Prenom ?? "", e.Nom ?? ""))
            .ToListAsync();
    }

    /// <summary>
    /// « Caisse », « Samir », « l'équipe » → le libellé de la cible. Null si on ne comprend pas,
    /// ou si plusieurs employés correspondent.
    /// </summary>
    public static DestinataireTache? ResoudrePour(string? pour,
        IReadOnlyList<EmployeConnu> employes)
    {
        var motSeul = Normaliser(pour);
        if (motSeul.Length == 0) return null;
        // Names are compared after normalisation, so "l'équipe" reaches this test as "L EQUIPE".
        if (motSeul is "EQUIPE" or "L EQUIPE" or "TOUT LE MONDE" or "TOUS")
            return DestinataireTache.Equipe;
        if (motSeul is "TITULAIRE" or "MOI" or "ADMIN" or "PHARMACIEN")
            return DestinataireTache.Titulaire;
        var mots = motSeul.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Every spoken word must be the start of some word in the employee's full name. For
        // example "SA B" matches "Samir Benali".
        var suspects = employes
            .Where(e =>
            {
                var complet = Normaliser(e.Prenom + " " + e.Nom).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return mots.All(m => complet.Any(c => c.StartsWith(m, StringComparison.Ordinal)));
            })
            .ToList();
        // Null when no employee matches and also when several do; a guessed recipient is never
        // returned.
        return suspects.Count == 1 ? DestinataireTache.Employe(suspects[0].Id) : null;
    }

    /// <summary>
    /// L'échéance relevée au brouillon : <c>yyyy-MM-dd HH:mm</c>, ou un <c>jj/MM/yyyy HH:mm</c>
    /// dicté. Sans heure, on prend 18:00 — l'heure de fermeture. Null s'il n'y a pas d'échéance,
    /// ou s'il n'y en a pas de certaine : mieux vaut aucun rappel qu'un rappel au mauvais jour.
    /// </summary>
    public static DateTime? LireEcheance(string? texte, DateTime maintenant)
    {
        if (string.IsNullOrWhiteSpace(texte)) return null;
        var brut = texte.Trim();
        // The exact formats use the invariant culture, so a day/month order other than these is
        // refused and not guessed.
        var formats = new[] { "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss",
                              "dd/MM/yyyy HH:mm", "yyyy-MM-dd", "dd/MM/yyyy" };
        if (DateTime.TryParseExact(brut, formats, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d))
        {
            // A date with no time is given 18:00. A time written as 00:00 contains ':', so it
            // stays at midnight.
            return d.TimeOfDay == TimeSpan.Zero && !brut.Contains(':') ? d.Date.AddHours(18) : d;
        }
        // Une heure seule : ce soir ou demain, jamais dans le passé.
        if (TimeSpan.TryParseExact(brut, new[] { "hh\\:mm", "h\\:mm" }, CultureInfo.InvariantCulture,
                out var heure))
        {
            var candidat = maintenant.Date + heure;
            // A time equal to now counts as past and moves to the next day.
            return candidat > maintenant ? candidat : candidat.AddDays(1);
        }
        return null;
    }

    /// <summary>Majuscules sans accents, ponctuation = espace — pour comparer au dire.</summary>
    public static string Normaliser(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // FormD splits accented letters, so the accent marks can be dropped on the next step: "é"
        // becomes "E".
        var decompose = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decompose.Length);
        foreach (var c in decompose)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            sb.Append(char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ');
        }
        // Runs of spaces collapse to one, so "l'équipe!" becomes "L EQUIPE".
        return string.Join(" ", sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
