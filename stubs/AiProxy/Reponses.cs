// Stand-in for the DalvoNo AI proxy: the answers, worked out from the prompt text it receives
// (invoice import's matching pass, and the Assistant's two passes).
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AiProxy;

public static class Reponses
{
    private const string MarqueFacture = "Facture extraite :";
    private const string MarqueFournisseurs = "Candidats fournisseurs (Id,Nom) :";
    private const string MarqueProduits = "Candidats produits (Id,NomCommercial) :";
    private const string MarqueQuestion = "QUESTION DE L'UTILISATEUR :";
    private const string MarqueCatalogue = "Pour une question CHIFFRÉE";
    private const string FinCatalogue = "N'invente aucun autre identifiant.";
    private const string MarqueDonnees = "DONNÉES LUES EN BASE (";

    /// <summary>
    /// Appariement (passe 2) : chaque ligne de la facture va au candidat qui partage le plus de mots avec
    /// son libellé, s'il est seul en tête ; sinon un identifiant vide. Lecture d'images : pas d'OCR ici,
    /// le document est refusé en le disant. Assistant : voir <see cref="Assistant"/>.
    /// </summary>
    public static string Repondre(string prompt, int nbImages)
    {
        if (prompt.Contains(MarqueQuestion))
            return Assistant(prompt);
        if (!prompt.Contains(MarqueProduits))
            return JsonSerializer.Serialize(new
            {
                Validation = new { IsInvoice = false, QualityOk = false, DocumentType = "image",
                    RejectReason = $"Le stand-in IA ne lit pas les images ({nbImages} reçue(s)) : aucune extraction." },
                LigneEntrees = Array.Empty<object>(),
            });

        var facture = JsonNode.Parse(Entre(prompt, MarqueFacture, MarqueFournisseurs))!;
        var fournisseurs = Candidats(Entre(prompt, MarqueFournisseurs, MarqueProduits));
        var produits = Candidats(Entre(prompt, MarqueProduits, "DÉCISION"));
        var lignes = facture["LigneEntrees"]?.AsArray() ?? new JsonArray();
        return JsonSerializer.Serialize(new
        {
            FournisseurId = Meilleur(facture["Fournisseur"]?["Nom"]?.GetValue<string>(), fournisseurs),
            Matches = lignes.Select((l, i) => new { LineIndex = i, ProduitId = Meilleur(l?["NomCommercial"]?.GetValue<string>(), produits) }),
        });
    }

    /// <summary>
    /// Assistant, passe 1 : la requête du catalogue qui partage le plus de mots avec la question (la première
    /// en cas d'égalité), son premier paramètre pris des mots de la question à majuscule ou chiffre
    /// (« Doliprane 500 ») ; aucune requête sans mot commun. Passe 2 : la réponse reprend les faits lus en base.
    /// </summary>
    private static string Assistant(string prompt)
    {
        if (prompt.Contains(MarqueDonnees))
        {
            var faits = Entre(prompt, MarqueDonnees, "Formule la réponse").Split('\n').Skip(1)
                .Select(l => l.Trim().TrimStart('#', '-', ' ')).Where(l => l.Length > 0);
            return JsonSerializer.Serialize(new { reponse = string.Join("\n", faits) });
        }

        var question = Entre(prompt, MarqueQuestion, "Réponds UNIQUEMENT");
        var mots = Mots(question);
        var requetes = (prompt.Contains(FinCatalogue) ? Entre(prompt, MarqueCatalogue, FinCatalogue) : "")
            .Split('\n', StringSplitOptions.TrimEntries).Where(l => l.StartsWith("- ") && l.Contains(" : "))
            .Select(l => (Ligne: l, Score: Mots(l).Count(mots.Contains)))
            .Where(r => r.Score > 0).OrderByDescending(r => r.Score).ToList();
        if (requetes.Count == 0)
            return JsonSerializer.Serialize(new { reponse = "", hors_documentation = true });

        var ligne = requetes[0].Ligne;
        var parametres = new Dictionary<string, string>();
        var premier = Entre(ligne, "paramètres : ", " (");
        var nom = string.Join(" ", question.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1)
            .Select(m => m.Trim('?', '!', '.', ',', ';', ':', '«', '»', '"'))
            .Where(m => m.Length > 0 && (char.IsUpper(m[0]) || char.IsDigit(m[0]))));
        if (!ligne.EndsWith("aucun paramètre") && nom.Length > 0)
            parametres[premier] = nom;
        return JsonSerializer.Serialize(new { reponse = "", requete = new { id = ligne[2..ligne.IndexOf(" : ")], parametres } });
    }

    private static string Entre(string texte, string debut, string fin)
    {
        int d = texte.IndexOf(debut, StringComparison.Ordinal) + debut.Length;
        int f = texte.IndexOf(fin, d, StringComparison.Ordinal);
        return texte[d..(f < 0 ? texte.Length : f)].Trim();
    }

    private static List<(string Id, HashSet<string> Mots)> Candidats(string csv) => csv
        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(l => (Id: l[..l.IndexOf(',')], Mots: Mots(l[(l.IndexOf(',') + 1)..].Trim('"'))))
        .ToList();

    private static string Meilleur(string? libelle, List<(string Id, HashSet<string> Mots)> candidats)
    {
        var mots = Mots(libelle);
        var classes = candidats.Select(c => (c.Id, Score: c.Mots.Count(mots.Contains)))
            .Where(c => c.Score > 0).OrderByDescending(c => c.Score).Take(2).ToList();
        return classes.Count == 1 || (classes.Count == 2 && classes[0].Score > classes[1].Score) ? classes[0].Id : "";
    }

    private static HashSet<string> Mots(string? texte)
    {
        var sb = new StringBuilder();
        foreach (var c in (texte ?? "").Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ');
        return sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
    }
}
