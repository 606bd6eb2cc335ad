using DalvoNo.Infrastructure.Text;
using System.Text.RegularExpressions;

namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>
/// Graphe de co-prescription Chifa : les nœuds sont des molécules (ou des codes CNAS à défaut),
/// les arêtes comptent les factures où deux nœuds apparaissent ensemble. Sert à établir le profil
/// d'un assuré et à prédire les molécules qui accompagnent le panier en cours.
/// </summary>
public sealed class GrapheCoPrescription
{
    /// <summary>
    /// Seuil de support : une co-présence vue sur moins de factures est retirée du graphe.
    /// </summary>
    public const int SupportMinimal = 3;

    /// <summary>
    /// Demi-vie de la décroissance temporelle appliquée au profil patient (jours) :
    /// le poids d'une facture décroît de moitié tous les 180 jours.
    /// </summary>
    public const double DemiVieJours = 180.0;

    /// <summary>Plafond appliqué à chaque force, côté profil comme côté voisinage.</summary>
    public const double PlafondIndice = 0.95;

    private readonly Dictionary<string, int> _factureParNoeud;
    private readonly Dictionary<string, Dictionary<string, int>> _voisins;

    /// <summary>
    /// Factures par NSS assuré : (date, rang, ensemble de nœuds). Requête via
    /// <see cref="Profil(string, string, DateTime)"/>.
    /// </summary>
    private readonly Dictionary<string, List<(DateTime Date, string Rang, HashSet<string> Noeuds)>> _facturesParNss;

    /// <summary>Nœud attribué à chaque code CNAS rencontré lors de la construction.</summary>
    private readonly Dictionary<string, string> _noeudParCode;

    /// <summary>Caractère de substitution laissé dans les noms mal décodés.</summary>
    private const char Joker = '?';

    /// <summary>
    /// Résolution d'un nœud avec joker vers l'unique nœud sans joker compatible.
    /// </summary>
    private readonly Dictionary<string, string> _resolutionJoker;

    /// <summary>Codes CNAS servis par NSS assuré : (rang, code).</summary>
    private readonly Dictionary<string, List<(string Rang, string Code)>> _codesParNss;

    /// <summary>
    /// Nœuds distincts du graphe.
    /// </summary>
    public int NbNoeuds => _factureParNoeud.Count;

    /// <summary>
    /// Factures distinctes du corpus (regroupées par numéro de facture).
    /// </summary>
    public int NbFactures { get; }

    private GrapheCoPrescription(
        Dictionary<string, int> factureParNoeud,
        Dictionary<string, Dictionary<string, int>> voisins,
        Dictionary<string, List<(DateTime, string, HashSet<string>)>> facturesParNss,
        Dictionary<string, string> noeudParCode,
        Dictionary<string, string> resolutionJoker,
        Dictionary<string, List<(string Rang, string Code)>> codesParNss, int nbFactures)
    {
        _codesParNss = codesParNss;
        _factureParNoeud = factureParNoeud;
        _voisins = voisins;
        _facturesParNss = facturesParNss;
        _noeudParCode = noeudParCode;
        _resolutionJoker = resolutionJoker;
        NbFactures = nbFactures;
    }

    /// <summary>
    /// Résout un nœud « avec joker » : renvoie l'unique nœud « sans joker » compatible
    /// connu du corpus, sinon le nœud initial.
    /// </summary>
    public string Resoudre(string noeud)
        => noeud is not null && noeud.IndexOf(Joker) >= 0
           && _resolutionJoker.TryGetValue(noeud, out var sansJoker) ? sansJoker : noeud;

    /// <summary>
    /// Dictionnaire des résolutions (nœud avec joker → nœud sans joker) : un nœud avec joker n'est
    /// résolu que si un seul nœud sans joker de même longueur lui correspond position par position.
    /// </summary>
    private static Dictionary<string, string> ResolutionsJoker(IEnumerable<string> noeuds)
    {
        var distincts = noeuds.Distinct().ToList();
        var sansJokers = distincts.Where(n => n.IndexOf(Joker) < 0).ToList();
        var resultat = new Dictionary<string, string>();
        foreach (var avecJoker in distincts.Where(n => n.IndexOf(Joker) >= 0))
        {
            // Two matches are enough to know a wildcard name is ambiguous, so the scan stops
            // there.
            var compatibles = sansJokers
                .Where(p => p.Length == avecJoker.Length
                            && p.Zip(avecJoker).All(x => x.Second == Joker || x.First == x.Second))
                .Take(2).ToList();
            // Ambiguous or unmatched wildcard names stay unresolved and keep their wildcard.
            if (compatibles.Count == 1) resultat[avecJoker] = compatibles[0];
        }
        return resultat;
    }

    /// <summary>
    /// Nœud de graphe pour une ligne d'acte : le nœud de molécule si le nom médicament l'expose,
    /// sinon « CNAS:&lt;code&gt; ».
    /// </summary>
    public static string Noeud(string nomDci, string codeCnas)
    {
        var molecule = Molecule(nomDci);
        // The prefix keeps code-based nodes apart from molecule names. A null code yields "CNAS:".
        return molecule.Length > 0 ? molecule : "CNAS:" + (codeCnas ?? string.Empty).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Qualificatifs de sel, d'hydratation et de forme ignorés pour former le nœud de molécule.
    /// </summary>
    private static readonly HashSet<string> Qualificatifs = new(StringComparer.Ordinal)
    {
        "CHLORHYDRATE", "DICHLORHYDRATE", "BROMHYDRATE", "MALEATE", "ACETATE", "SODIQUE", "SODIUM",
        "POTASSIQUE", "POTASSIUM", "MAGNESIUM", "CALCIQUE", "TRIHYDRATE", "DIHYDRATE", "MONOHYDRATE",
        "HEMIHYDRATE", "SESQUIHYDRATE", "ANHYDRE", "SULFATE", "BESILATE", "BESYLATE", "MESILATE",
        "TARTRATE", "FUMARATE", "SUCCINATE", "CITRATE", "PHOSPHATE", "LACTATE", "MALATE", "BASE", "LP"
    };

    /// <summary>
    /// Molécule d'un nom DCI : retire les parenthèses, s'arrête à « EXPRIME »/« EXP » et ignore les
    /// <see cref="Qualificatifs"/> ; repli sur le nom normalisé complet si rien ne reste.
    /// </summary>
    public static string Molecule(string nomDci)
    {
        if (string.IsNullOrWhiteSpace(nomDci))
            return string.Empty;

        // retire les parenthèses, même non fermées
        var s = Regex.Replace(nomDci, @"\([^)]*\)?", " ");
        var tokens = NormaliserDci(s).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var molecule = new List<string>();
        foreach (var t in tokens)
        {
            // Everything after the first EXPRIME or EXP is ignored, including the salt the amount
            // is expressed as.
            if (t == "EXPRIME" || t == "EXP") break;   // « X EXPRIME EN Y » : X seul
            if (!Qualificatifs.Contains(t)) molecule.Add(t);
        }
        // If only qualifiers remain, for example a bare "SODIUM", the whole normalised name is
        // used so the node is not empty.
        return molecule.Count > 0 ? string.Join(" ", molecule) : NormaliserDci(nomDci);
    }

    /// <summary>
    /// Normalisation d'un nom de molécule : suppression des diacritiques, majuscules, remplacement
    /// de tout caractère hors lettres, chiffres et joker par un blanc unique, sans blanc final.
    /// </summary>
    public static string NormaliserDci(string nomDci)
    {
        if (string.IsNullOrWhiteSpace(nomDci))
            return string.Empty;

        var entrée = TextNormalizer.StripDiacritics(nomDci).ToUpperInvariant();
        var sortie = new System.Text.StringBuilder(entrée.Length);
        var dernierEstBlanc = false;

        foreach (var lettre in entrée)
        {
            // The wildcard is kept so that wildcard names can later be matched position by
            // position.
            if (char.IsLetterOrDigit(lettre) || lettre == Joker)
            {
                sortie.Append(lettre);
                dernierEstBlanc = false;
            }
            else if (!dernierEstBlanc && sortie.Length > 0)
            {
                sortie.Append(' ');
                dernierEstBlanc = true;
            }
        }

        // At most one trailing blank can remain, and it is removed here.
        return sortie.ToString().TrimEnd();
    }

    /// <summary>
    /// Construit le graphe à partir des lignes de facture Chifa, regroupées par numéro de facture,
    /// et du nom DCI connu pour chaque code CNAS.
    /// </summary>
    public static GrapheCoPrescription Construire(
        IEnumerable<LigneFactureChifa> lignes,
        IReadOnlyDictionary<string, string> dciParCode)
    {
        // Resolutions are built from the DCI names of the code dictionary, not from the invoices
        // themselves.
        var resolution = ResolutionsJoker(dciParCode.Values.Select(Molecule).Where(m => m.Length > 0));
        // Codes are matched case-insensitively and trimmed, so spacing or case variants map to one
        // node.
        var noeudParCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        string NoeudDuCode(string code)
        {
            code = (code ?? string.Empty).Trim();
            if (!noeudParCode.TryGetValue(code, out var noeud))
            {
                noeud = Noeud(dciParCode.TryGetValue(code, out var dci) ? dci : null, code);
                noeud = resolution.TryGetValue(noeud, out var resolu) ? resolu : noeud;
                noeudParCode[code] = noeud;
            }
            return noeud;
        }

        var factures = (lignes ?? Array.Empty<LigneFactureChifa>())
            .Where(l => l is not null && !string.IsNullOrWhiteSpace(l.NumFact) && !string.IsNullOrWhiteSpace(l.CodeCnas))
            .GroupBy(l => l.NumFact.Trim())
            .Select(g => (Ligne: g.First(), Noeuds: g.Select(l => NoeudDuCode(l.CodeCnas)).ToHashSet()))
            .ToList();

        var factureParNoeud = new Dictionary<string, int>();
        var voisins = new Dictionary<string, Dictionary<string, int>>();
        var facturesParNss = new Dictionary<string, List<(DateTime, string, HashSet<string>)>>(StringComparer.Ordinal);
        foreach (var (ligne, noeuds) in factures)
        {
            foreach (var noeud in noeuds)
            {
                factureParNoeud[noeud] = factureParNoeud.TryGetValue(noeud, out var nb) ? nb + 1 : 1;
                if (!voisins.TryGetValue(noeud, out var liens))
                    voisins[noeud] = liens = new Dictionary<string, int>();
                foreach (var autre in noeuds)
                {
                    if (noeud != autre)
                        liens[autre] = liens.TryGetValue(autre, out var co) ? co + 1 : 1;
                }
            }

            var nss = (ligne.Nss ?? string.Empty).Trim();
            if (nss.Length == 0) continue;
            if (!facturesParNss.TryGetValue(nss, out var liste))
                facturesParNss[nss] = liste = new List<(DateTime, string, HashSet<string>)>();
            // The same node set is shared with the factures list rather than copied.
            liste.Add((ligne.Date, (ligne.Rang ?? string.Empty).Trim(), noeuds));
        }

        var codesParNss = new Dictionary<string, List<(string Rang, string Code)>>(StringComparer.Ordinal);
        // This pass reads every line, ungrouped. Lines without an invoice number still count as
        // served codes.
        foreach (var ligne in lignes ?? Array.Empty<LigneFactureChifa>())
        {
            var nss = (ligne?.Nss ?? string.Empty).Trim();
            if (nss.Length == 0 || string.IsNullOrWhiteSpace(ligne.CodeCnas)) continue;
            if (!codesParNss.TryGetValue(nss, out var codes))
                codesParNss[nss] = codes = new List<(string Rang, string Code)>();
            codes.Add(((ligne.Rang ?? string.Empty).Trim(), ligne.CodeCnas.Trim()));
        }

        foreach (var liens in voisins.Values)
        {
            // Pruning happens only after every invoice has been counted. Pair counts are
            // symmetric, so both directions of a link drop together. Per-node invoice counts are
            // left unpruned.
            foreach (var faible in liens.Where(kv => kv.Value < SupportMinimal).Select(kv => kv.Key).ToList())
                liens.Remove(faible);
        }

        return new GrapheCoPrescription(factureParNoeud, voisins, facturesParNss, noeudParCode, resolution, codesParNss, factures.Count);
    }

    /// <summary>
    /// Codes CNAS déjà servis à l'assuré, limités au rang s'il est renseigné.
    /// </summary>
    public IReadOnlySet<string> CodesServis(string nss, string rang)
    {
        var servis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(nss) || !_codesParNss.TryGetValue(nss.Trim(), out var codes))
            return servis;

        var rangCible = (rang ?? string.Empty).Trim();
        foreach (var (rangCode, code) in codes)
        {
            // An empty rank selects the codes of every rank.
            if (rangCible.Length == 0 || rangCode == rangCible)
                servis.Add(code);
        }
        return servis;
    }

    /// <summary>
    /// Nœud attribué à un code CNAS lors de la construction, ou null s'il est inconnu.
    /// </summary>
    public string NoeudDe(string codeCnas)
        => codeCnas is not null && _noeudParCode.TryGetValue(codeCnas.Trim(), out var noeud) ? noeud : null;

    /// <summary>
    /// Profil d'un assuré : pour chaque nœud, la part des factures (pondérées par la demi-vie
    /// <see cref="DemiVieJours"/>) qui le contiennent, limitée au rang s'il est renseigné et
    /// plafonnée à <see cref="PlafondIndice"/>.
    /// </summary>
    public IReadOnlyDictionary<string, double> Profil(string nss, string rang, DateTime aujourdhui)
    {
        var profil = new Dictionary<string, double>();
        if (string.IsNullOrWhiteSpace(nss) || !_facturesParNss.TryGetValue(nss.Trim(), out var factures))
            return profil;

        var rangCible = (rang ?? string.Empty).Trim();
        var poidsTotal = 0.0;
        foreach (var (date, rangFact, noeuds) in factures)
        {
            // A non-empty rank must match the trimmed invoice rank exactly.
            if (rangCible.Length > 0 && rangFact != rangCible) continue;
            // Invoice dates after the reference day are clamped to zero days, so they weigh 1 and
            // never more.
            var deltaJours = Math.Max(0.0, (aujourdhui.Date - date.Date).TotalDays);
            // Each half-life halves the weight. An invoice 360 days old weighs 0.5^(360/180) =
            // 0.25.
            var w = Math.Pow(0.5, deltaJours / DemiVieJours);
            poidsTotal += w;
            foreach (var noeud in noeuds)
                profil[noeud] = (profil.TryGetValue(noeud, out var p) ? p : 0.0) + w;
        }
        // When the rank filter excludes every invoice, the total stays zero, and an empty profile
        // is returned instead of dividing by zero.
        if (poidsTotal <= 0) return new Dictionary<string, double>();

        foreach (var k in profil.Keys.ToList())
            profil[k] = Math.Min(PlafondIndice, profil[k] / poidsTotal);
        return profil;
    }

    /// <summary>
    /// Molécules hors panier suggérées à partir du profil patient et des voisins des molécules du
    /// panier : probabilité combinée 1 − ∏(1 − p) sur toutes les sources, avec la meilleure source
    /// (null pour le profil), les plus probables en premier.
    /// </summary>
    public IReadOnlyList<PredictionMolecule> Predire(
        IReadOnlyDictionary<string, double> profil,
        IEnumerable<string> noeudsPanier)
    {
        var panier = (noeudsPanier ?? Array.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).ToHashSet();
        var complement = new Dictionary<string, double>();          // ∏ (1 − p), produit des complémentaires
        var meilleur = new Dictionary<string, (double H, string Source)>(); // plus forte source directe/patient
        if (profil is not null)
            foreach (var (noeud, p) in profil) CumulerSource(noeud, p, null);
        foreach (var source in panier)
        {
            // Only source nodes with an invoice count are used. The neighbour count h is divided
            // by pI + 1 so a rare source cannot claim certainty. For example, a node on 9 invoices
            // that shares 4 of them with X gives 4 / 10 = 0.4.
            if (!_factureParNoeud.TryGetValue(source, out var pI) || pI == 0) continue;
            if (!_voisins.TryGetValue(source, out var voisins)) continue;
            foreach (var (noeud, h) in voisins)
                CumulerSource(noeud, h / (pI + 1.0), source);
        }
        return complement
            .Select(kv => new PredictionMolecule(kv.Key, 1.0 - kv.Value, meilleur[kv.Key].Source,
                profil is not null && profil.ContainsKey(kv.Key)))
            .OrderByDescending(p => p.Probabilite)
            .ThenBy(p => p.Noeud, StringComparer.Ordinal)
            .ToList();

        // ne relaie pas une molécule déjà au panier
        void CumulerSource(string noeud, double p, string source)
        {
            // Nodes already in the basket and non-positive strengths are dropped before they touch
            // either dictionary.
            if (p <= 0 || panier.Contains(noeud)) return;
            // The cap keeps every factor at 0.05 or more, so the product never reaches zero and no
            // prediction ever reaches 1.
            p = Math.Min(PlafondIndice, p);
            var precedent = complement.TryGetValue(noeud, out var c) ? c : 1.0;
            // This keeps the running product of complements. Two sources at 0.5 and 0.4 leave 0.5
            // × 0.6 = 0.3, which gives a combined probability of 0.7.
            complement[noeud] = precedent * (1.0 - p);
            // The best source is recorded in the same call that writes the complement, so every
            // key in complement also has an entry in meilleur.
            if (!meilleur.TryGetValue(noeud, out var m) || p > m.H) meilleur[noeud] = (p, source);
        }
    }
}
