// Stand-in for the DalvoNo AI proxy: the answers, worked out from the prompt text it receives.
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

    /// <summary>
    /// Appariement (passe 2) : chaque ligne de la facture va au candidat qui partage le plus de mots avec
    /// son libellé, s'il est seul en tête ; sinon un identifiant vide. Lecture d'images : pas d'OCR ici,
    /// le document est refusé en le disant.
    /// </summary>
    public static string Repondre(string prompt, int nbImages)
    {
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
