/*
 * Loads the assistant corpus once per CorpusStore instance, on first access to any public member.
 * It finds a docs/assistant folder marked by catalogue-ecrans.json, splits its Markdown files into
 * procedures at HT headings, and attaches intents from index-howtos.json. It also reads the screen
 * catalogue. If no folder is found, Dossier is null and both lists are empty. Rechercher ranks
 * procedures by accent-free, case-free token hits weighted by the field they hit.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalvoNo.Modules.Assistant.Corpus;

/// <summary>Une procédure « comment puis-je… » issue de docs/assistant/guides-howto.md.</summary>
public sealed class ProcedureDoc
{
    /// <summary>Identifiant stable, ex. HT-REC-007 — vu par le LLM et par le hook de validation.</summary>
    public string Id { get; init; } = string.Empty;

    public string Titre { get; init; } = string.Empty;
    public string Fichier { get; init; } = string.Empty;
    public string Texte { get; init; } = string.Empty;

    /// <summary>Formulations de l'intention (index-howtos.json), pour le filet de secours.</summary>
    public IReadOnlyList<string> Intents { get; init; } = Array.Empty<string>();
}

/// <summary>Un écran du catalogue (identification ancrée dans ScreenMap.cs).</summary>
public sealed class EcranDoc
{
    public string Id { get; init; } = string.Empty;
    public string Libelle { get; init; } = string.Empty;
    public string Section { get; init; } = string.Empty;
    public string? Vue { get; init; }
    public string? Ressource { get; init; }
    public string Resume { get; init; } = string.Empty;
}

/// <summary>
/// Charge et interroge le corpus métier livré avec l'exécutable (docs/assistant/).
/// Lecture seule, mis en cache : un seul chargement par session.
/// </summary>
public sealed class CorpusStore
{
    /// <summary>
    /// Multiline anchors: a level 2 or 3 heading, an id of three capitals and three digits, an em
    /// dash, then the title up to the end of the line.
    /// </summary>
    private static readonly Regex TitreProcedure =
        new(@"(?m)^#{2,3} (?<id>HT-[A-Z]{3}-\d{3}) — (?<titre>.+)$", RegexOptions.Compiled);

    /// <summary>
    /// The default thread-safe Lazy runs Charger at most once; an exception thrown by Charger is
    /// cached and rethrown on each later access.
    /// </summary>
    private readonly Lazy<Chargement> _corpus =
        new(Charger);

    /// <summary>
    /// False only when TrouverDossier found no folder; the lists are then empty rather than null.
    /// </summary>
    public bool EstDisponible => _corpus.Value.Dossier is not null;

    public string? Dossier => _corpus.Value.Dossier;

    public IReadOnlyList<ProcedureDoc> Procedures => _corpus.Value.Procedures;

    public IReadOnlyList<EcranDoc> Ecrans => _corpus.Value.Ecrans;

    /// <summary>
    /// Exact ordinal match on Id; null when absent, and the first loaded entry when an id repeats.
    /// </summary>
    public EcranDoc? Ecran(string id) => Ecrans.FirstOrDefault(e => e.Id == id);

    public ProcedureDoc? Procedure(string id) => Procedures.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Recherche lexicale : accents retirés, casse ignorée. Le titre pèse plus que le corps, et
    /// l'intent de l'utilisateur plus qu'un mot anodin — assez pour le filet de secours sans
    /// embarquer de moteur de recherche.
    /// </summary>
    public IReadOnlyList<ProcedureDoc> Rechercher(string question, int max = 4)
    {
        // A question made only of stop words or words of two letters or fewer gives no tokens, so
        // the result is empty without any scoring.
        var mots = Tokens(question);
        if (mots.Count == 0) return Array.Empty<ProcedureDoc>();

        // Procedures scoring zero are dropped, and equal scores are ordered by ordinal Id so the
        // result order is stable.
        return Procedures
            .Select(p => new { Procedure = p, Score = Score(p, mots) })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Procedure.Id, StringComparer.Ordinal)
            .Take(max)
            .Select(x => x.Procedure)
            .ToList();
    }

    private static int Score(ProcedureDoc p, IReadOnlyCollection<string> mots)
    {
        // Every field is normalized again for each procedure on each search; nothing is cached
        // between calls.
        var intents = Normaliser(string.Join(' ', p.Intents));
        var titre = Normaliser(p.Titre);
        var texte = Normaliser(p.Texte);

        var score = 0;
        foreach (var mot in mots)
        {
            // Substring tests, so the token "reception" also matches "receptionner". Each distinct
            // token adds at most 4 + 3 + 1. A token found in the intents and the body only scores
            // 5.
            if (intents.Contains(mot, StringComparison.Ordinal)) score += 4;
            if (titre.Contains(mot, StringComparison.Ordinal)) score += 3;
            if (texte.Contains(mot, StringComparison.Ordinal)) score += 1;
        }

        return score;
    }

    private static Chargement Charger()
    {
        // The result has no folder and empty lists, which EstDisponible reports as false.
        if (TrouverDossier() is not { } dossier)
        {
            return new Chargement(null, new List<ProcedureDoc>(), new List<EcranDoc>());
        }

        var intents = ChargerIntents(dossier);
        var procedures = new List<ProcedureDoc>();

        // Only files directly in the folder are read. Text before a file's first heading belongs
        // to no procedure.
        foreach (var fichier in Directory.EnumerateFiles(dossier, "*.md"))
        {
            var source = File.ReadAllText(fichier);
            var titres = TitreProcedure.Matches(source);

            for (var i = 0; i < titres.Count; i++)
            {
                // The body starts after the heading line and stops at the next heading or the end
                // of the file. The trims drop the surrounding line breaks.
                var debut = titres[i].Index + titres[i].Length;
                var fin = i + 1 < titres.Count ? titres[i + 1].Index : source.Length;
                var id = titres[i].Groups["id"].Value;

                procedures.Add(new ProcedureDoc
                {
                    Id = id,
                    Titre = titres[i].Groups["titre"].Value.Trim(),
                    Fichier = Path.GetFileName(fichier),
                    Texte = source[debut..fin].Trim(),
                    Intents = intents.TryGetValue(id, out var formulations)
                        ? formulations
                        : new List<string>()
                });
            }
        }

        return new Chargement(dossier, procedures, ChargerEcrans(dossier));
    }

    private static Dictionary<string, List<string>> ChargerIntents(string dossier)
    {
        var res = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var chemin = Path.Combine(dossier, "index-howtos.json");
        // A missing index only leaves every procedure with an empty intents list.
        if (!File.Exists(chemin)) return res;

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(chemin));
            // Entries with a null id are skipped, and a repeated id keeps the last entry. Null
            // intent strings become empty strings.
            foreach (var entree in doc.RootElement.GetProperty("howtos").EnumerateArray())
            {
                var id = entree.GetProperty("id").GetString();
                if (id is null) continue;

                res[id] = entree.TryGetProperty("intents", out var formulations)
                    ? formulations.EnumerateArray().Select(x => x.GetString() ?? string.Empty).ToList()
                    : new List<string>();
            }
        }
        catch (JsonException)
        {
            // Index illisible : on garde les procédures, on perd seulement les intents.
        }

        return res;
    }

    /// <summary>
    /// A missing or malformed catalogue gives no screens, while the procedures loaded earlier are
    /// kept.
    /// </summary>
    private static List<EcranDoc> ChargerEcrans(string dossier)
    {
        var chemin = Path.Combine(dossier, "catalogue-ecrans.json");
        if (!File.Exists(chemin)) return new List<EcranDoc>();

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(chemin));
            // id and libelle are read as required; the optional properties fall back to an empty
            // string, or to null for vue and ressource.
            return doc.RootElement.GetProperty("ecrans").EnumerateArray().Select(e => new EcranDoc
            {
                Id = e.GetProperty("id").GetString() ?? string.Empty,
                Libelle = e.GetProperty("libelle").GetString() ?? string.Empty,
                Section = e.TryGetProperty("section", out var section) ? section.GetString() ?? string.Empty : string.Empty,
                Vue = e.TryGetProperty("vue", out var vue) ? vue.GetString() : null,
                Ressource = e.TryGetProperty("ressource", out var ressource) ? ressource.GetString() : null,
                Resume = e.TryGetProperty("resume", out var resume) ? resume.GetString() ?? string.Empty : string.Empty
            }).ToList();
        }
        catch (JsonException)
        {
            return new List<EcranDoc>();
        }
    }

    /// <summary>
    /// The copy next to the executable wins. Otherwise parent folders are walked up to the root
    /// until one holds docs/assistant/catalogue-ecrans.json.
    /// </summary>
    private static string? TrouverDossier()
    {
        var livre = Path.Combine(AppContext.BaseDirectory, "docs", "assistant");
        if (File.Exists(Path.Combine(livre, "catalogue-ecrans.json"))) return livre;

        // En développement (`dotnet run`), le corpus vit dans le dépôt, pas à côté du binaire.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidat = Path.Combine(dir.FullName, "docs", "assistant");
            if (File.Exists(Path.Combine(candidat, "catalogue-ecrans.json"))) return candidat;
        }

        return null;
    }

    /// <summary>
    /// Entries are compared with already normalized tokens, so they are written lowercase and
    /// without accents.
    /// </summary>
    private static readonly HashSet<string> MotsVides = new(StringComparer.Ordinal)
    {
        "les", "des", "une", "pour", "avec", "dans", "sur", "par", "que", "qui",
        "est", "son", "comment", "faire", "quoi", "cette", "mon", "ma", "mes", "the", "and"
    };

    /// <summary>
    /// Example: "Comment réceptionner une commande ?" gives "receptionner" and "commande";
    /// "comment" and "une" are stop words, and "?" becomes a space.
    /// </summary>
    private static List<string> Tokens(string texte) =>
        Normaliser(texte)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(m => m.Length > 2 && !MotsVides.Contains(m))
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>Minuscule + accents retirés : « réceptionné » et « reception » se comparent.</summary>
    public static string Normaliser(string? texte)
    {
        if (string.IsNullOrEmpty(texte)) return string.Empty;

        // FormD splits accented letters into a base letter plus non-spacing marks. The marks are
        // then dropped, and FormC recomposes whatever remains.
        var bis = texte.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(bis.Length);
        foreach (var c in bis)
        {
            if (char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            // Every character other than a letter or digit becomes a space, so the output keeps
            // the input length minus removed marks. "Réceptionné !" becomes "receptionne" followed
            // by two spaces.
            sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// The snapshot built by Charger; the public properties return these same List instances typed
    /// as IReadOnlyList.
    /// </summary>
    private sealed record Chargement(
        string? Dossier,
        List<ProcedureDoc> Procedures,
        List<EcranDoc> Ecrans);
}
