/*
 * Describes a printable form as an ordered list of blocks (paragraphs, fill-in fields, tables,
 * checklists, signature frames) and lays it out as an A4 PDF. Construire creates a Mise, which
 * opens the first page and keeps one vertical cursor. It then passes each block, in list order, to
 * the matching drawing method; a checklist is first turned into a four-column table. The drawing
 * methods ask Assurer for the height they need before drawing, so pages break between lines, rows
 * or whole blocks. Footers are drawn last on every page, because the page total is only known when
 * layout ends.
 */
using DalvoNo.Core.UI.Grid;

namespace DalvoNo.Modules.Taches.Reglementation.Documents;

/// <summary>Une fiche imprimable : titre, sous-titre (ex. la période) puis une suite de blocs,
/// dans l'ordre. <see cref="Paysage"/> pour les documents à colonnes larges.</summary>
public sealed class FicheDocument
{
    /// <summary>
    /// Titre is also used in the footer of every page, after "DalvoNo · ".
    /// </summary>
    public string Titre { get; init; } = "";
    public string? SousTitre { get; init; }
    public string NomFichier { get; init; } = "Fiche";
    public bool Paysage { get; init; }
    /// <summary>
    /// Get-only: blocks are added to this list after construction and are drawn in list order.
    /// </summary>
    public List<BlocFiche> Blocs { get; } = new();
}

/// <summary>
/// Base type with no members; Construire picks the drawing routine from the concrete type and skips
/// a subclass it does not match.
/// </summary>
public abstract class BlocFiche;

/// <summary>Paragraphe. Les sauts de ligne sont conservés ; les lignes trop longues repassent à
/// la ligne.</summary>
public sealed class BlocTexte : BlocFiche
{
    /// <summary>
    /// Taille is in points and also sets the line step (1.38 × Taille); Discret switches the text
    /// colour from Encre to EncreDouce.
    /// </summary>
    public BlocTexte(string texte, bool gras = false, double taille = 9, bool discret = false)
    { Texte = texte; Gras = gras; Taille = taille; Discret = discret; }

    public string Texte { get; }
    public bool Gras { get; }
    public double Taille { get; }
    public bool Discret { get; }
}

/// <summary>Bloc de champs à compléter (libellé suivi d'une ligne pointillée) sur deux colonnes.
/// Sert aux fiches que le polypharmacien remplit à la main.</summary>
public sealed class BlocChamps : BlocFiche
{
    public List<(string Libelle, string? Valeur)> Champs { get; } = new();

    /// <summary>
    /// Returns the same block so calls can be chained; a null valeur leaves a blank line to be
    /// filled in by hand.
    /// </summary>
    public BlocChamps Ajouter(string libelle, string? valeur = null)
    {
        Champs.Add((libelle, valeur));
        return this;
    }
}

/// <summary>
/// The title wraps onto at most two header lines; adjacent columns that share the same Groupe are
/// placed under one band.
/// </summary>
public sealed class ColonneFiche(string titre, double largeur,
    AlignementFiche alignement = AlignementFiche.Gauche, string? groupe = null,
    bool caseACocher = false)
{
    public string Titre { get; } = titre;
    /// <summary>Largeur relative : les colonnes sont mises à l'échelle pour tenir dans la page.</summary>
    public double Largeur { get; } = largeur;
    public AlignementFiche Alignement { get; } = alignement;
    public string? Groupe { get; } = groupe;
    /// <summary>Colonne tracée en cases vides, à cocher à la main.</summary>
    public bool CaseACocher { get; } = caseACocher;
}

/// <summary>Tableau. Une première ligne de titres de groupe (plusieurs colonnes sous un même
/// titre) est possible. Les lignes vides sont tracées jusqu'à <see cref="LignesVides"/>.</summary>
public sealed class BlocTableau : BlocFiche
{
    /// <summary>Titre gras (vert) qui précède le tableau, ex. « Registre des entrées et des
    /// sorties ». Vide : le tableau s'enchaîne sans titre.</summary>
    public string? Titre { get; init; }
    public List<ColonneFiche> Colonnes { get; } = new();
    public List<string[]> Lignes { get; } = new();
    /// <summary>
    /// Number of empty rows added after the data rows; a negative value counts as zero.
    /// </summary>
    public int LignesVides { get; init; }
    /// <summary>
    /// Row height in points, used both for the cells and for the page-break test on each row.
    /// </summary>
    public double HauteurLigne { get; init; } = 18;
    /// <summary>
    /// Bold, right-aligned line drawn under the table.
    /// </summary>
    public string? Pied { get; set; }
    /// <summary>Message tracé quand <see cref="Lignes"/> est vide, par ex. « Pas de contrôles
    /// réalisés au cours de cette période. ».</summary>
    public string? SiVide { get; set; }
}

public sealed class BlocControle : BlocFiche
{
    /// <summary>Points de contrôle, tracés en tableau avec des cases « Conforme » et
    /// « Non conforme ».</summary>
    public List<string> Points { get; } = new();
}

/// <summary>Cadres de signature en bas de page : libellé, puis zone de signature et de cachet.</summary>
public sealed class BlocSignatures : BlocFiche
{
    /// <summary>
    /// Each label becomes one equal-width frame on a shared row, so more labels give narrower
    /// frames.
    /// </summary>
    public BlocSignatures(params string[] libelles) => Libelles.AddRange(libelles);
    public List<string> Libelles { get; } = new();
    /// <summary>
    /// Frame height in points; values below 36 are raised to 36 when drawn.
    /// </summary>
    public double Hauteur { get; init; } = 70;
}

/// <summary>
/// Sérialise une <see cref="FicheDocument"/> en PDF A4, en portrait ou en paysage.
/// </summary>
public static partial class FichePdf
{
    /// <summary>
    /// A4 size in PDF points; portrait uses A4Court as the width, and landscape swaps the two
    /// sides.
    /// </summary>
    public const double A4Court = 595.28;
    public const double A4Long = 841.89;
    /// <summary>
    /// Marge is the page margin, Pied is the footer band kept free below the content, and Pad is
    /// the inner cell padding.
    /// </summary>
    private const double Marge = 34;
    private const double Bandeau = 58;
    private const double BandeauSuite = 26;
    private const double Pied = 26;
    private const double Pad = 4;

    public static byte[] Construire(FicheDocument doc, string? officine = null, DateTime? genereLe = null)
    {
        // The constructor opens the first page before any block is drawn; without a date, the
        // current local time is used.
        var mise = new Mise(doc, officine, genereLe ?? DateTime.Now);
        foreach (var bloc in doc.Blocs)
            switch (bloc)
            {
                case BlocTexte t: mise.Texte(t); break;
                case BlocChamps c: mise.Champs(c); break;
                case BlocTableau t: mise.Tableau(t); break;
                // A checklist goes through the table routine as a generated BlocTableau.
                case BlocControle c: mise.Tableau(TableauControle(c)); break;
                case BlocSignatures s: mise.Signatures(s); break;
            }
        // Le total de pages du bas de page n'est connu qu'une fois la mise en page achevée : on le
        // trace à la fin, page par page.
        mise.Pieds();
        return mise.Pdf.Build();
    }

    internal static BlocTableau TableauControle(BlocControle c)
    {
        // The widths 52/10/11/27 add up to 100. In portrait (527.28 pt usable), the point column
        // gets about 274 pt and "Conforme" about 53 pt.
        var t = new BlocTableau { HauteurLigne = 22 };
        t.Colonnes.Add(new("Point de contrôle", 52));
        t.Colonnes.Add(new("Conforme", 10, AlignementFiche.Centre, caseACocher: true));
        t.Colonnes.Add(new("Non conforme", 11, AlignementFiche.Centre, caseACocher: true));
        t.Colonnes.Add(new("Observation / action", 27));
        // Only the first cell is filled, so the two empty check-box cells get boxes and the last
        // cell stays blank. With no points, only the header is drawn.
        foreach (var p in c.Points) t.Lignes.Add([p, null!, null!, null!]);
        return t;
    }

    private sealed partial class Mise
    {
        private readonly FicheDocument _doc;
        private readonly string? _officine;
        private readonly DateTime _le;
        private readonly double _largeur, _hauteur;
        /// <summary>
        /// Current vertical position, measured downward from the top of the page; each block moves
        /// it past what it has drawn.
        /// </summary>
        private double _y;

        public PdfWriter Pdf { get; }
        /// <summary>
        /// Width between the side margins: 595.28 − 68 = 527.28 pt in portrait.
        /// </summary>
        private double Utile => _largeur - 2 * Marge;
        /// <summary>
        /// Lowest y that content may reach, above the footer band: 841.89 − 34 − 26 = 781.89 pt in
        /// portrait.
        /// </summary>
        private double Bas => _hauteur - Marge - Pied;

        public Mise(FicheDocument doc, string? officine, DateTime le)
        {
            _doc = doc;
            _officine = officine;
            _le = le;
            // Landscape swaps width and height so that the long side runs horizontally.
            _largeur = doc.Paysage ? A4Long : A4Court;
            _hauteur = doc.Paysage ? A4Court : A4Long;
            Pdf = new PdfWriter(_largeur, _hauteur);
            NouvellePage(premiere: true);
        }

        /// <summary>Taille à laquelle <paramref name="texte"/> tient sur <paramref name="largeur"/>,
        /// par paliers de 0,5 pt entre <paramref name="max"/> et <paramref name="min"/>.</summary>
        private static double Ajuster(string? texte, double largeur, double max, double min,
            bool gras)
        {
            // The loop stops above min, so min itself is never measured. With max 10 and min 8, it
            // tries 10, 9.5, 9 and 8.5, then returns 8 even if 8 is still too wide.
            for (var t = max; t > min; t -= 0.5)
                if (PdfWriter.Measure(texte, t, gras) <= largeur) return t;
            return min;
        }

        /// <summary>Passe à une page neuve s'il ne reste plus la hauteur voulue ; indique si la
        /// page a changé.</summary>
        private bool Assurer(double hauteur)
        {
            // The content fits if its bottom stays at or above Bas. Otherwise a new page is opened
            // and true is returned, which Tableau uses to redraw its header.
            if (_y + hauteur <= Bas) return false;
            NouvellePage(premiere: false);
            return true;
        }

        public void Texte(BlocTexte t)
        {
            var fonte = t.Discret ? FichePdf.EncreDouce : FichePdf.Encre;
            // The line step is 138 % of the font size: 9 pt text moves down 12.42 pt per line.
            var pas = t.Taille * 1.38;
            foreach (var ligne in FichePdf.Replier(t.Texte, Utile, t.Taille, t.Gras))
            {
                // Each wrapped line is tested on its own, so a long paragraph can run across
                // pages.
                Assurer(pas);
                _y += pas;
                // The cursor moves first; the baseline then sits 28 % of the step above it, which
                // is 3.48 pt for 9 pt text.
                Pdf.Text(ligne, Marge, Utile, _y - pas * 0.28, t.Taille, t.Gras, fonte);
            }
            _y += 6;
        }

        public void Champs(BlocChamps c)
        {
            // Two columns with an 18 pt gutter between them: in portrait each is (527.28 − 18) / 2
            // = 254.64 pt wide.
            var demi = (Utile - 18) / 2;
            for (var i = 0; i < c.Champs.Count; i += 2)
            {
                // Fields are placed two per 22 pt row; with an odd count, the last row holds a
                // single field on the left.
                Assurer(22);
                for (var j = 0; j < 2 && i + j < c.Champs.Count; j++)
                {
                    var (libelle, valeur) = c.Champs[i + j];
                    var x = Marge + j * (demi + 18);
                    // The label gets its measured width plus 6 pt, but never more than 60 % of the
                    // column, which leaves room for the value or the writing line.
                    var largeurLibelle = Math.Min(PdfWriter.Measure(libelle + " :", 8.5, true) + 6,
                        demi * 0.6);
                    var ligne = _y + 14;
                    Pdf.Text(libelle + " :", x, largeurLibelle, ligne, 8.5, true, VertProfond);
                    // A filled value is printed after the label. Otherwise a line runs from the
                    // label to the end of the column, 2 pt below the baseline.
                    if (!string.IsNullOrWhiteSpace(valeur))
                        Pdf.Text(valeur, x + largeurLibelle, demi - largeurLibelle, ligne, 9,
                            false, Encre);
                    else
                        Pdf.Line(x + largeurLibelle, ligne + 2, x + demi, ligne + 2, Trait, 0.6);
                }
                _y += 22;
            }
            _y += 8;
        }

        public void Tableau(BlocTableau t)
        {
            // Without columns nothing is drawn, including the title and the SiVide message.
            if (t.Colonnes.Count == 0) return;
            // Widths are relative. Each one is raised to at least 0.1, so a zero or negative width
            // still gets a sliver and the total is never zero.
            var total = t.Colonnes.Sum(c => Math.Max(0.1, c.Largeur));
            var largeurs = t.Colonnes.Select(c => Math.Max(0.1, c.Largeur) / total * Utile).ToArray();
            var x = new double[largeurs.Length];
            // x holds each column's left edge: a running sum of the widths, then shifted right by
            // the margin.
            for (var i = 1; i < x.Length; i++) x[i] = x[i - 1] + largeurs[i - 1];
            for (var i = 0; i < x.Length; i++) x[i] += Marge;

            var groupes = t.Colonnes.Any(c => c.Groupe is not null);
            // Reserved header height is the optional 15 pt group band plus the 20 or 28 pt title
            // bar, the same heights Entete draws.
            var baseEntete = (groupes ? 15 : 0) + EnteteHauteur(t, largeurs);

            if (!string.IsNullOrWhiteSpace(t.Titre))
            {
                // The title, the header and the first row are reserved together, so the title is
                // never left alone at the foot of a page.
                Assurer(18 + baseEntete + t.HauteurLigne);
                _y += 12;
                Pdf.Text(t.Titre, Marge, Utile, _y, 10, true, VertProfond);
                _y += 6;
            }
            else
            {
                Assurer(baseEntete + t.HauteurLigne);
            }
            Entete(t, largeurs, x, groupes);
            // Blank rows are null-filled arrays sized to the column count. They are drawn like
            // data rows, with borders and check boxes.
            var lignes = t.Lignes.Concat(Enumerable.Range(0, Math.Max(0, t.LignesVides))
                .Select(_ => new string[t.Colonnes.Count])).ToList();
            // The message is drawn when there are no data rows, even if blank rows follow it.
            if (t.Lignes.Count == 0 && t.SiVide != null)
            {
                Pdf.FillRect(Marge, _y, Utile, 20, Zebre);
                Pdf.StrokeRect(Marge, _y, Utile, 20, Trait, 0.5);
                Pdf.Text(t.SiVide, Marge + 6, Utile - 8, _y + 13.5, 8.5, false, EncreDouce);
                _y += 20;
            }
            for (var i = 0; i < lignes.Count; i++)
            {
                // After a page break, the column header is redrawn at the top of the new page; the
                // table title is not repeated.
                if (Assurer(t.HauteurLigne)) Entete(t, largeurs, x, groupes);
                // Odd-numbered rows are shaded, counting data rows and blank rows alike from the
                // first row of the table.
                if (i % 2 == 1) Pdf.FillRect(Marge, _y, Utile, t.HauteurLigne, Zebre);
                for (var j = 0; j < t.Colonnes.Count; j++)
                {
                    var col = t.Colonnes[j];
                    Pdf.StrokeRect(x[j], _y, largeurs[j], t.HauteurLigne, Trait, 0.5);
                    // Short rows are accepted: missing cells count as empty.
                    var v = j < lignes[i].Length ? lignes[i][j] : null;
                    // An empty check-box cell gets an 8 pt square centred in the cell. Any
                    // non-empty value is printed instead, with its baseline 3 pt below the middle
                    // of the row.
                    if (col.CaseACocher && string.IsNullOrEmpty(v))
                        Pdf.StrokeRect(x[j] + (largeurs[j] - 8) / 2, _y + (t.HauteurLigne - 8) / 2,
                            8, 8, EncreDouce, 0.6);
                    else if (!string.IsNullOrEmpty(v))
                        Pdf.Text(v, x[j] + Pad, largeurs[j] - 2 * Pad, _y + t.HauteurLigne / 2 + 3,
                            8, false, Encre, Aligner(col.Alignement));
                }
                _y += t.HauteurLigne;
            }
            if (!string.IsNullOrWhiteSpace(t.Pied))
            {
                Assurer(18);
                _y += 13;
                Pdf.Text(t.Pied, Marge, Utile - Pad, _y, 9, true, VertProfond, PdfAlign.Right);
            }
            // A 12 pt gap follows the table, whether or not a Pied line was drawn.
            _y += 12;
        }

        /// <summary>Hauteur de la barre des titres de colonnes : deux lignes dès que le titre le
        /// plus long ne tient plus dans sa colonne.</summary>
        private static double EnteteHauteur(BlocTableau t, double[] largeurs)
        {
            // Starts at one line, so the bar is never shorter than 20 pt.
            var max = 1;
            for (var i = 0; i < t.Colonnes.Count; i++)
                max = Math.Max(max,
                    Math.Min(2, Replier(t.Colonnes[i].Titre, largeurs[i] - 2 * Pad, 7.5, true).Count));
            // Titles longer than two lines count as two: the bar is 20 pt when every title fits on
            // one line and 28 pt otherwise.
            return max == 1 ? 20 : 28;
        }

        private void Entete(BlocTableau t, double[] largeurs, double[] x, bool groupes)
        {
            if (groupes)
            {
                // Walks runs of adjacent columns that share the same Groupe. A run with no group
                // leaves its band empty, but the 15 pt band height is still used.
                var i = 0;
                while (i < t.Colonnes.Count)
                {
                    var g = t.Colonnes[i].Groupe;
                    var j = i;
                    while (j + 1 < t.Colonnes.Count && t.Colonnes[j + 1].Groupe == g) j++;
                    // The band spans from the left edge of the first column in the run to the
                    // right edge of the last one.
                    var l = x[j] + largeurs[j] - x[i];
                    if (g != null)
                    {
                        Pdf.FillRect(x[i], _y, l, 15, VertTeinte);
                        Pdf.StrokeRect(x[i], _y, l, 15, Trait, 0.5);
                        Pdf.Text(g, x[i] + Pad, l - 2 * Pad, _y + 10.5, 7.5, true, VertProfond, PdfAlign.Center);
                    }
                    i = j + 1;
                }
                _y += 15;
            }
            var h = EnteteHauteur(t, largeurs);
            Pdf.FillRect(Marge, _y, Utile, h, VertTeinte);
            for (var i = 0; i < t.Colonnes.Count; i++)
            {
                Pdf.StrokeRect(x[i], _y, largeurs[i], h, Trait, 0.5);
                // Only the first two wrapped lines are kept, to match the bar height from
                // EnteteHauteur.
                var lignes = Replier(t.Colonnes[i].Titre, largeurs[i] - 2 * Pad, 7.5, true).Take(2).ToList();
                // A single line is centred, with its baseline 12.7 pt down in a 20 pt bar. Two
                // lines sit at 11 and 20 pt down, 9 pt apart.
                var ligne = lignes.Count == 1 ? _y + h / 2 + 2.7 : _y + 11;
                foreach (var l in lignes)
                {
                    Pdf.Text(l, x[i] + Pad, largeurs[i] - 2 * Pad, ligne, 7.5, true, VertProfond, Aligner(t.Colonnes[i].Alignement));
                    ligne += 9;
                }
            }
            Pdf.Line(Marge, _y + h, Marge + Utile, _y + h, Vert, 0.9);
            _y += h;
        }

        public void Signatures(BlocSignatures s)
        {
            if (s.Libelles.Count == 0) return;
            // Reserves the frame height plus 10 pt, then moves down 6 pt before drawing and
            // hauteur + 10 pt after.
            var hauteur = Math.Max(36, s.Hauteur);
            Assurer(hauteur + 10);
            _y += 6;
            // Frames are 16 pt apart: with two labels in portrait, each is (527.28 − 16) / 2 =
            // 255.64 pt wide.
            var largeur = (Utile - 16 * (s.Libelles.Count - 1)) / s.Libelles.Count;
            for (var i = 0; i < s.Libelles.Count; i++)
            {
                var x = Marge + i * (largeur + 16);
                Pdf.StrokeRect(x, _y, largeur, hauteur, Trait, 0.6);
                Pdf.Text(s.Libelles[i], x + 8, largeur - 16, _y + 13, 8.5, true, VertProfond);
                Pdf.Text("Nom, date, signature et cachet", x + 8, largeur - 16, _y + 24, 7, false, EncreDouce);
            }
            _y += hauteur + 10;
        }

        public void Pieds()
        {
            // The footer baseline sits 8 pt above the bottom margin, inside the band kept free by
            // Bas; the rule is 12 pt above it.
            var basPage = _hauteur - Marge - 8;
            var gauche = "DalvoNo · " + _doc.Titre;
            // Runs after layout, revisiting each page with SelectPage so it can print "Page n /
            // total".
            for (var p = 0; p < Pdf.PageCount; p++)
            {
                Pdf.SelectPage(p);
                Pdf.Line(Marge, basPage - 12, Marge + Utile, basPage - 12, TraitFin, 0.5);
                // The left text gets the usable width minus 110 pt, which is kept free for the
                // page number.
                Pdf.Text(gauche, Marge, Utile - 110, basPage, 7.5, false, EncreDouce);
                Pdf.Text("Page " + (p + 1) + " / " + Pdf.PageCount, Marge + Utile - 110, 110, basPage,
                    7.5, false, EncreDouce, PdfAlign.Right);
            }
        }
    }

    /// <summary>Texte replié sur <paramref name="largeur"/> en Arial, mot par mot. Un mot plus long
    /// que la ligne est tracé seul, sur sa ligne.</summary>
    public static List<string> Replier(string texte, double largeur, double taille, bool gras)
    {
        var lignes = new List<string>();
        // Carriage returns are removed and each source line wraps on its own. An empty source line
        // gives an empty entry, so blank lines keep their height.
        foreach (var brut in (texte ?? "").Replace("\r", "").Split('\n'))
        {
            var courant = "";
            // Runs of spaces collapse into one, because empty pieces are dropped.
            foreach (var mot in brut.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var essai = courant.Length == 0 ? mot : courant + " " + mot;
                // The first word of a line is always accepted, even when too wide, so no word is
                // dropped and each word moves the wrapping forward.
                if (PdfWriter.Measure(essai, taille, gras) <= largeur || courant.Length == 0)
                    courant = essai;
                else
                {
                    lignes.Add(courant);
                    courant = mot;
                }
            }
            // The last partial line is always added: "A\r\nB" gives ["A", "B"], and a null text
            // gives one empty line.
            lignes.Add(courant);
        }
        return lignes;
    }

    /// <summary>
    /// Any value other than Centre or Droite, including Gauche, maps to left alignment.
    /// </summary>
    private static PdfAlign Aligner(AlignementFiche a) => a switch
    {
        AlignementFiche.Centre => PdfAlign.Center,
        AlignementFiche.Droite => PdfAlign.Right,
        _ => PdfAlign.Left,
    };

    private static readonly PdfColor Vert = PdfColor.Rgb(0x03, 0x8E, 0x2A);
    private static readonly PdfColor VertProfond = PdfColor.Rgb(0x02, 0x55, 0x19);
    private static readonly PdfColor VertTeinte = PdfColor.Rgb(0xEA, 0xFB, 0xF0);
    private static readonly PdfColor BlancDoux = PdfColor.Rgb(0xD8, 0xF2, 0xE1);
    private static readonly PdfColor Blanc = PdfColor.Rgb(0xFF, 0xFF, 0xFF);
    private static readonly PdfColor Encre = PdfColor.Rgb(0x1F, 0x1F, 0x1F);
    private static readonly PdfColor EncreDouce = PdfColor.Rgb(0x6B, 0x6B, 0x6B);
    private static readonly PdfColor Zebre = PdfColor.Rgb(0xF7, 0xF9, 0xF8);
    private static readonly PdfColor Trait = PdfColor.Rgb(0xB9, 0xC4, 0xBE);
    private static readonly PdfColor TraitFin = PdfColor.Rgb(0xE4, 0xE9, 0xE6);
}
