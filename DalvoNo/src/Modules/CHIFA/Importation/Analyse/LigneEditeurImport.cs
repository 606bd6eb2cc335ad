using DalvoNo.Modules.CHIFA.Importation.NonImportees;
using DalvoNo.Modules.Stock.Fiche;

namespace DalvoNo.Modules.CHIFA.Importation.Analyse;

/// <summary>
/// L'éditeur d'une ligne de facture importée : avancement de la couverture, pastille et message.
/// </summary>
public sealed class LigneEditeurImport
{
    private static readonly System.Globalization.CultureInfo Fr =
        System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    public LigneEditeurImport(LigneImportAnalysee ligne, decimal couverte,
        IReadOnlyList<string>? scannes = null)
    {
        Ligne = ligne;
        Couverte = couverte;
        Scannes = scannes ?? [];
        // Coverage is checked first, so a fully covered line shows as covered even when the
        // analysis flagged it as blocked.
        Etat = couverte >= ligne.Qte ? EtatLigneEditeur.Couverte
            : ligne.EstBloquee ? EtatLigneEditeur.Bloquee
            : EtatLigneEditeur.AScanner;
    }

    public LigneImportAnalysee Ligne { get; }

    /// <summary>Quantité couverte.</summary>
    public decimal Couverte { get; }

    public EtatLigneEditeur Etat { get; }
    public IReadOnlyList<string> Scannes { get; }
    /// <summary>
    /// Invariant part uses French formatting with up to two decimals. Example: 1.5 covered of 3
    /// shows "1,5/3".
    /// </summary>
    public string Avancement => $"{Couverte.ToString("0.##", Fr)}/{Ligne.Qte.ToString("0.##", Fr)}";

    // ── Présentation (pastille, message, bouton « Choisir un lot ») ──

    /// <summary>Pastille colorée : couverte / à scanner / bloquée.</summary>
    public PastilleFiche Pastille => Etat switch
    {
        EtatLigneEditeur.Couverte => new PastilleFiche { Texte = $"✓ Lot choisi {Avancement}", Ton = TonFiche.Succes },
        EtatLigneEditeur.Bloquee => new PastilleFiche
        {
            Texte = Ligne.Statut == StatutLigneImport.ProduitInconnu ? "⛔ Fiche produit absente" : "⛔ Bloquée",
            Ton = TonFiche.Danger, Explication = Ligne.Message,
        },
        _ => new PastilleFiche { Texte = $"◌ À scanner {Avancement}", Ton = TonFiche.Attention },
    };

    /// <summary>Message sous la pastille ; rien pour une ligne couverte.</summary>
    public string? Message => Etat != EtatLigneEditeur.Couverte ? Ligne.Message : null;

    /// <summary>
    /// Covered lines never have a message, so this is always false for them.
    /// </summary>
    public bool AMessage => !string.IsNullOrEmpty(Message);

    /// <summary>Ligne bloquée parce que l'article est sans fiche.</summary>
    public bool EstProduitInconnu => Etat == EtatLigneEditeur.Bloquee && Ligne.Statut == StatutLigneImport.ProduitInconnu;

    /// <summary>« Choisir un lot » n'apparaît que s'il y a des alternatives (couverte → non).</summary>
    public bool ALots => Etat != EtatLigneEditeur.Couverte && Ligne.LotsProposesVue.Count > 0;

    /// <summary>
    /// Lignes bloquées qui empêchent tout scan (avec la cause du blocage), suivies des lignes restant
    /// à scanner ; chaîne vide s'il n'y a rien à signaler.
    /// </summary>
    public static string? RaisonBlocage(IReadOnlyList<LigneEditeurImport> lignes)
    {
        // Names are trimmed so padded designations do not leave stray spaces inside the
        // parentheses.
        static string Designation(LigneEditeurImport l) => l.Ligne.Designation.Trim();
        var bloquees = lignes.Where(l => l.Etat == EtatLigneEditeur.Bloquee).ToList();
        var aScanner = lignes.Where(l => l.Etat == EtatLigneEditeur.AScanner).ToList();
        var bouts = new List<string>();
        // Blocked lines come first because they must be resolved before any scanning. Any status
        // other than unknown product or price mismatch is reported as insufficient stock.
        if (bloquees.Count > 0)
            bouts.Add("⛔ À régler avant tout scan : " + string.Join(" ; ", bloquees.Select(l =>
                $"{Designation(l)} ({(l.Ligne.Statut == StatutLigneImport.ProduitInconnu ? $"code CNAS {l.Ligne.CodeCnas} inconnu — créez ou rattachez la fiche dans Médicaments"
                    : l.Ligne.Statut == StatutLigneImport.PrixDifferent ? "aucun lot au prix CHIFA — corrigez le prix du lot"
                    : "stock insuffisant au prix CHIFA")})")) + ".");
        // Covered lines are left out, so a fully covered invoice yields no scan section.
        if (aScanner.Count > 0)
            bouts.Add("◌ À scanner : " + string.Join(", ", aScanner.Select(l =>
                $"{Designation(l)} ({l.Avancement})")) + ".");
        // With nothing to report this is an empty string, never null, so callers must test for
        // emptiness.
        return string.Join(Environment.NewLine, bouts);
    }
}
