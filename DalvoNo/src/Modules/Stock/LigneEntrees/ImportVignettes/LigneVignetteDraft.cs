using System.Text;
using DalvoNo.Modules.Core.AI;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

namespace DalvoNo.Modules.Stock.LigneEntrees.ImportVignettes;

public class LigneVignetteDraft
{
    public string ProduitId { get; set; } = string.Empty;
    public string NumeroEnregistrement { get; set; } = string.Empty;
    public string CodeBarre { get; set; } = string.Empty;

    public string NomCommercial { get; set; } = string.Empty;
    public string Dci { get; set; } = string.Empty;
    public string Dosage { get; set; } = string.Empty;
    public string Forme { get; set; } = string.Empty;
    public string Conditionnement { get; set; } = string.Empty;
    public string Laboratoire { get; set; } = string.Empty;
    public string CodeCnas { get; set; } = string.Empty;

    public decimal Ppa { get; set; }
    public decimal Shp { get; set; }

    /// <summary>Prix indiqué sur la vignette. Vaut 0 quand l'étiquette
    /// n'affiche qu'un PPA+SHP — c'est indiqué dans le prompt.</summary>
    public decimal PrixVente { get; set; }

    public decimal TarifReference { get; set; }

    /// <summary>
    /// Transcription littérale de la vignette quand des champs structurés
    /// sont inexploitables (étiquette tordue, police décorative). Sert de
    /// filet : le rapprochement va y chercher le code d'enregistrement,
    /// la forme, le dosage ou le laboratoire.
    /// </summary>
    public string TexteBrut { get; set; } = string.Empty;
    /// <summary>
    /// The name comes first, then DCI, dosage, form and packaging, each added only if it brings new
    /// words. Tokenizing ignores case, so "DOLIPRANE 500 MG" plus a dosage of "500 mg" stays
    /// "DOLIPRANE 500 MG".
    /// </summary>
    public string DesignationComplete
    {
        get
        {
            StringBuilder designation = new(NomCommercial?.Trim() ?? string.Empty);

            foreach (string segment in new[] { Dci, Dosage, Forme, Conditionnement })
                AppendIfNew(designation, segment);

            return designation.ToString().Trim();
        }
    }

    public bool IsUncertain { get; set; }
    public string UncertaintyReason { get; set; } = string.Empty;

    public decimal Qte { get; set; }
    public string Lot { get; set; } = string.Empty;
    public string Expiration { get; set; } = string.Empty;

    /// <summary>
    /// Numéro 1-indexé de l'image d'origine de la vignette, porté par l'IA (champ
    /// Photo du schéma d'extraction : l'index de l'image où la vignette apparaît).
    /// Sert à la quantité par photo côté utilisateur.
    /// </summary>
    public int Photo { get; set; }

    /// <summary>
    /// Ajoute un segment dicté par l'IA quand il n'est pas déjà contenu
    /// dans la désignation reconstituée, sinon le doublonnerait.
    /// </summary>
    private static void AppendIfNew(StringBuilder sb, string part)
    {
        if (string.IsNullOrWhiteSpace(part)) return;

        // The words are taken from the whole designation built so far. A segment appended earlier
        // therefore also counts as present.
        HashSet<string> present = Words(sb.ToString());
        HashSet<string> candidat = Words(part);

        // A segment is skipped only when every one of its words is already present. A segment with
        // no tokens, such as punctuation only, is still appended because its count is zero.
        if (candidat.Count > 0 && candidat.All(present.Contains))
            return;

        if (sb.Length > 0) sb.Append(' ');
        sb.Append(part.Trim());
    }

    /// <summary>
    /// Même découpage que le rapprochement (casse, accents, ponctuation
    /// assimilés à des espaces), mais sans l'élagage : on compare des mots
    /// entiers ici, et borner leur longueur ferait prendre
    /// « COLCHICINE » pour une « COLCHICIN ».
    /// </summary>
    private static HashSet<string> Words(string s) =>
        new(ProduitTokenIndex.Tokenize(s));
}
