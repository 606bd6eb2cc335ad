using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Historique;

/// <summary>
/// Requêtes de l'historique de consommation : la base CHIFA de l'officine
/// (<c>ChifaOfficineContext</c>) pour les factures et le catalogue médicaments,
/// et la base locale, optionnelle, pour les clients, les traitements et le stock.
/// </summary>
public partial class HistoriqueConsommationRepository
{
    private readonly Func<ChifaOfficineContext> _dbContextFactory;
    // Optionnelle : base locale (clients, traitements chroniques, stock, ventes CHIFA).
    private readonly Func<DbContext>? _dbLocaleFactory;

    /// <summary>
    /// Static, so the code is shared by every instance for the life of the process once a non-empty
    /// value has been read.
    /// </summary>
    private static string? _codePsOfficine;
    /// <summary>
    /// Static cache shared across instances; set only after a successful read, so a failed load is
    /// retried on the next call.
    /// </summary>
    private static Dictionary<string, string>? _specialites;

    public HistoriqueConsommationRepository(
        Func<ChifaOfficineContext> dbContextFactory,
        Func<DbContext>? dbLocaleFactory = null)
    {
        _dbContextFactory = dbContextFactory;
        _dbLocaleFactory = dbLocaleFactory;
    }

    /// <summary>Code PS de l'officine (table Parametre), mémorisé dès qu'il est connu.</summary>
    public async Task<string?> GetCodePsOfficineAsync(CancellationToken ct = default)
    {
        // An empty or missing code is never cached, so each call re-queries until the table holds
        // a non-empty value.
        if (!string.IsNullOrEmpty(_codePsOfficine))
        {
            return _codePsOfficine;
        }

        try
        {
            using var ctx = _dbContextFactory();
            var code = await ctx.Set<Parametre>().AsNoTracking()
                .Select(p => p.CodePs)
                .FirstOrDefaultAsync(ct);

            code = code?.Trim();
            if (!string.IsNullOrEmpty(code))
            {
                _codePsOfficine = code;
            }

            return code;
        }
        catch
        {
            // Any failure, including cancellation, yields null rather than an exception.
            return null;
        }
    }

    /// <summary>Nombre maximal d'équivalents non princeps en stock affichés par molécule.</summary>
    public const int MaxEnStockAffiches = 5;

    private sealed class Equivalents
    {
        public int Total { get; init; }
        public int EnStock { get; init; }
        public IReadOnlyList<EquivalentStockEntry> Liste { get; init; } = Array.Empty<EquivalentStockEntry>();
    }

    /// <summary>
    /// Équivalents des molécules : produits actifs de la base locale partageant le même code DCI.
    /// Les princeps passent en tête, puis au plus <see cref="MaxEnStockAffiches"/> autres produits
    /// en stock, par stock décroissant.
    /// </summary>
    private async Task<Dictionary<string, Equivalents>> ChargerEquivalentsEnStockAsync(
        List<string> codesDci, CancellationToken ct)
    {
        var resultat = new Dictionary<string, Equivalents>(StringComparer.OrdinalIgnoreCase);

        if (_dbLocaleFactory == null || codesDci.Count == 0)
        {
            return resultat;
        }

        // Runs before the local-store query and on its own context: the princeps codes come from
        // the insurer-side base, and an empty set here only means no product is flagged princeps.
        var princepsCnas = await ChargerCodesPrincepsAsync(codesDci, ct);

        try
        {
            using var ctx = _dbLocaleFactory();

            var candidats = await ctx.Set<SPMedicament>().AsNoTracking()
                .Where(m => m.DCI != null && codesDci.Contains(m.DCI.Code)
                            && m.Actif && !m.IsDeleted)
                .Select(m => new
                {
                    CodeDci = m.DCI!.Code,
                    m.NomCommercial,
                    m.QteStock,
                    CodeCNAS = m.CodeCNAS
                })
                .ToListAsync(ct);

            // Grouped on the raw DCI code; the key written to the result is that same untrimmed
            // code, so lookups with a trimmed code miss when the store keeps padding.
            foreach (var groupe in candidats.GroupBy(c => c.CodeDci))
            {
                // Un même nom commercial n'apparaît qu'une fois : le princeps, puis le mieux stocké.
                var equivalents = groupe
                    .Select(p => new
                    {
                        p.NomCommercial,
                        p.QteStock,
                        // Un produit est "princeps" si son CodeCNAS figure parmi les princeps de la molécule.
                        EstPrinceps = p.CodeCNAS != null && princepsCnas.Contains(p.CodeCNAS.Trim())
                    })
                    .GroupBy(p => p.NomCommercial, StringComparer.OrdinalIgnoreCase)
                    .Select(d => d.OrderByDescending(p => p.EstPrinceps).ThenByDescending(p => p.QteStock).First())
                    .ToList();
                // All princeps are listed regardless of stock, then at most MaxEnStockAffiches
                // non-princeps with stock above zero. With 2 princeps and 8 stocked generics,
                // Liste holds 2 + 5 = 7 entries while Total is 10.
                resultat[groupe.Key] = new Equivalents
                {
                    Total = equivalents.Count,
                    EnStock = equivalents.Count(p => p.QteStock > 0),
                    Liste = [.. equivalents
                        .Where(p => p.EstPrinceps)
                        .OrderByDescending(p => p.QteStock)
                        .ThenBy(p => p.NomCommercial)
                        .Concat(equivalents
                            .Where(p => p.QteStock > 0 && !p.EstPrinceps)
                            .OrderByDescending(p => p.QteStock)
                            .ThenBy(p => p.NomCommercial)
                            .Take(MaxEnStockAffiches))
                        .Select(p => new EquivalentStockEntry
                        {
                            Produit = p.NomCommercial,
                            QteStock = p.QteStock,
                            EstPrinceps = p.EstPrinceps
                        })]
                };
            }
        }
        catch
        {
            // Base locale indisponible : pas d'équivalents, aucune
            // autre information n'en pâtit.
        }

        return resultat;
    }

    private async Task<HashSet<string>> ChargerCodesPrincepsAsync(List<string> codesDci, CancellationToken ct)
    {
        var res = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (codesDci.Count == 0)
        {
            return res;
        }

        try
        {
            using var ctx = _dbContextFactory();
            // Only rows with Generic equal to 'P' count as princeps; their NumEnr is matched later
            // against the local CodeCNAS after trimming both sides.
            var codes = await ctx.Set<Medicament>().AsNoTracking()
                .Where(m => m.CodeDci != null
                            && codesDci.Contains(m.CodeDci)
                            && m.Generic == 'P')
                .Select(m => m.NumEnr!)
                .ToListAsync(ct);
            foreach (var c in codes)
            {
                res.Add(c.Trim());
            }
        }
        catch
        {
            // Comme pour ChargerEquivalentsEnStockAsync : en cas d'erreur, les princeps
            // ne seront pas marqués.
        }
        return res;
    }

    /// <summary>
    /// Nom DCI par code (DCI.Nom), lu dans la base locale, pour les traitements chroniques.
    /// </summary>
    private async Task<Dictionary<string, string>> ChargerNomsDciAsync(List<string> codes, CancellationToken ct)
    {
        var resultat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (_dbLocaleFactory == null || codes.Count == 0)
        {
            return resultat;
        }

        try
        {
            using var ctx = _dbLocaleFactory();
            var rows = await ctx.Set<DCI>().AsNoTracking()
                .Where(d => codes.Contains(d.Code))
                .Select(d => new { d.Code, d.Nom })
                .ToListAsync(ct);
            foreach (var r in rows)
            {
                // A later row with the same code, differing only in case, overwrites the earlier
                // one.
                resultat[r.Code] = r.Nom;
            }
        }
        catch
        {
        }
        return resultat;
    }

    /// <summary>
    /// Empreintes de délivrance (NumEnr et date de facture) des factures d'un assuré, filtrées
    /// sur le rang s'il est fourni. Renvoie null si le NSS manque ou si la base est inaccessible.
    /// </summary>
    public async Task<List<EmpreinteDelivrance>> GetEmpreintesDelivrancesAsync(
        string nss,
        string rang,
        CancellationToken ct = default)
    {
        nss = nss?.Trim();
        if (string.IsNullOrEmpty(nss))
        {
            // Returns null, not an empty list, despite the non-nullable signature; callers must
            // tell "no NSS or base unreachable" from "no deliveries".
            return null!;
        }

        rang = rang?.Trim();

        List<EmpreinteDelivrance> res = [];
        try
        {
            using var ctx = _dbContextFactory();
            var factures = FacturesAssure(ctx, nss, rang);

            var brutes = await factures
                .Join(ctx.Set<DetailFact>().AsNoTracking(),
                      f => f.NumFact,
                      d => d.NumFact,
                      (f, d) => new { f, d })
                .Where(j => j.f.DateFact != default && j.d.NumEnr != null)
                .Select(j => new
                {
                    j.d.NumEnr,
                    j.f.DateFact
                })
                .ToListAsync(ct);
            foreach (var b in brutes)
            {
                res.Add(new(b.NumEnr!.Trim(), b.DateFact!.Value.Date));
            }
        }
        catch
        {
            // Any failure, cancellation included, returns null and discards partial results.
            return null!;
        }
        return res;
    }

    public async Task<List<TraitementChroniqueEntry>> GetTraitementChroniqueAsync(
        int clientId,
        IReadOnlyCollection<ClientTraitementSet> traitementsCarte,
        string nss,
        string? rang = null,
        CancellationToken ct = default)
    {
        // A missing id is looked up from nss and rang; if that also fails it stays 0 and only the
        // card treatments are used.
        if (clientId <= 0)
            clientId = await ResoudreClientAsync(nss, rang, ct);

        var declares = await FusionnerTraitementsAsync(clientId, traitementsCarte, ct);
        if (declares.Count == 0)
            return [];

        var codes = declares.Keys.ToList();
        var noms = await ChargerNomsDciAsync(codes, ct);
        // Called with a null rang, the service history is not narrowed to one beneficiary. The
        // result's tuple slots are read as product, last delivery and count.
        var servis = await ChargerDerniersServisAsync(codes, nss, rang, ct);
        var equivalents = await ChargerEquivalentsEnStockAsync(codes, ct);
        var references = await ChargerPresentationsReferenceAsync(codes, ct);

        return [.. declares.Values
            .Select(t =>
            {
                // When the code is absent, s stays at its default, so Produit and
                // DerniereDelivrance are null and NbDelivrances is 0.
                var code = t.CodeDCI!.Trim();
                servis.TryGetValue(code, out var s);
                equivalents.TryGetValue(code, out var eq);
                references.TryGetValue(code, out var reference);
                return new TraitementChroniqueEntry
                {
                    PresentationReference = reference,
                    Equivalents = eq?.Liste ?? Array.Empty<EquivalentStockEntry>(),
                    NbEquivalents = eq?.Total ?? 0,
                    NbEquivalentsEnStock = eq?.EnStock ?? 0,
                    CodeDci = t.CodeDCI,
                    Dci = noms.TryGetValue(code, out var n) && !string.IsNullOrWhiteSpace(n) ? n : t.CodeDCI,
                    Produit = s.Item1,
                    QteCarte = t.Qte,
                    DureeCarte = int.TryParse(t.Duree, out var dur) ? dur : 0,
                    NumAffection = t.NumAffection,
                    DerniereDelivrance = s.Item2,
                    NbDelivrances = s.Item3
                };
            })
            .OrderBy(x => x.DerniereDelivrance ?? DateTime.MinValue)
            .ThenBy(x => x.Dci)];
    }

    /// <summary>Renvoie 0 si la fiche n'est pas trouvée dans la base locale
    /// ou si nss/rang manquent.</summary>
    private async Task<int> ResoudreClientAsync(string nss, string? rang, CancellationToken ct)
    {
        nss = nss?.Trim();
        rang = rang?.Trim();

        // Both nss and rang are required: an NSS alone could match several beneficiaries.
        if (_dbLocaleFactory == null || string.IsNullOrEmpty(nss) || string.IsNullOrEmpty(rang))
            return 0;

        try
        {
            using var ctx = _dbLocaleFactory();
            return await ctx.Set<ClientSet>().AsNoTracking()
                .Where(c => c.NSS == nss && c.Rang == rang)
                .Select(c => c.Id)
                .FirstOrDefaultAsync(ct);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Traitements chroniques déclarés dans la base locale pour le client, fusionnés par
    /// <c>CodeDCI</c> avec ceux de la carte CNAS (qui l'emportent) : une même molécule
    /// n'apparaît qu'une fois. Repli sur la seule carte CNAS si pas de <c>clientId</c> ou si la
    /// base locale est indisponible.
    /// </summary>
    private async Task<Dictionary<string, ClientTraitementSet>> FusionnerTraitementsAsync(
        int clientId, IReadOnlyCollection<ClientTraitementSet> traitementsCarte, CancellationToken ct)
    {
        var fusion = new Dictionary<string, ClientTraitementSet>(StringComparer.OrdinalIgnoreCase);

        if (_dbLocaleFactory != null && clientId > 0)
        {
            try
            {
                using var ctx = _dbLocaleFactory();
                var locaux = await ctx.Set<ClientTraitementSet>().AsNoTracking()
                    .Where(t => t.ClientSetId == clientId && t.CodeDCI != null)
                    .ToListAsync(ct);
                foreach (var t in locaux)
                {
                    // Keys are trimmed so local and card entries for the same molecule collide
                    // despite padding or casing.
                    fusion[t.CodeDCI!.Trim()] = t;
                }
            }
            catch
            {
                // Base locale indisponible : repli sur la carte CNAS seule.
            }
        }

        // Card entries are applied second so they overwrite local ones with the same code.
        if (traitementsCarte != null)
        {
            foreach (var t in traitementsCarte.Where(t => !string.IsNullOrWhiteSpace(t?.CodeDCI)))
            {
                fusion[t.CodeDCI!.Trim()] = t;
            }
        }

        return fusion;
    }

    /// <summary>
    /// Bandelettes de glycémie : repérées par le nom commercial du produit ou par la DCI,
    /// en écartant les bandelettes urinaires, qui ne mesurent pas la glycémie.
    /// </summary>
    private static bool EstBandeletteGlycemie(string? nom, string? dci)
    {
        var texte = $"{nom} {dci}".ToUpperInvariant();
        // The urine check runs first so an urine strip mentioning glucose is still excluded.
        if (texte.Contains("URINE") || texte.Contains("URINAIRE"))
        {
            return false;
        }

        // Both the accented and unaccented spellings are tested because the check is a plain
        // substring match.
        return texte.Contains("GLUCOSE") || texte.Contains("GLYCEMI") || texte.Contains("GLYCÉMI");
    }

    /// <summary>
    /// Nom commercial du produit réellement délivré, par couple (facture, code CNAS),
    /// lu dans les ventes CHIFA de la base locale.
    /// </summary>
    private async Task<Dictionary<(string NumFact, string CodeCNAS), string>> ChargerMarquesAsync(
        List<(string NumFact, string CodeCNAS)> couples, CancellationToken ct)
    {
        var resultat = new Dictionary<(string, string), string>();
        if (_dbLocaleFactory == null || couples.Count == 0)
        {
            return resultat;
        }

        try
        {
            using var ctx = _dbLocaleFactory();
            // Invoices and codes are filtered separately, so the query can return cross pairs not
            // in the input; results are keyed by the pair actually found.
            var factures = couples.Select(c => c.NumFact).Distinct().ToList();
            var codes = couples.Select(c => c.CodeCNAS).Distinct().ToList();

            var lignes = await (
                from l in ctx.Set<LigneSortieChifaSet>().AsNoTracking()
                join s in ctx.Set<SortieVenteChifaSet>().AsNoTracking() on l.SortieId equals s.Id
                where s.NumeroFacture != null && factures.Contains(s.NumeroFacture)
                      && l.CodeCNAS != null && codes.Contains(l.CodeCNAS)
                select new
                {
                    s.NumeroFacture,
                    l.CodeCNAS,
                    Produit = l.LigneEntreesSet!.Produit!.NomCommercial
                })
                .ToListAsync(ct);

            foreach (var ligne in lignes)
            {
                // When one invoice and code appear on several lines, the last line read wins.
                resultat[(ligne.NumeroFacture, ligne.CodeCNAS)] = ligne.Produit!;
            }
        }
        catch
        {
            // Base locale indisponible : aucune marque.
        }
        return resultat;
    }

    /// <summary>Fiches médicaments depuis la base CHIFA pour une liste de
    /// codes (clé = code nomenclature).</summary>
    public async Task<Dictionary<string, FicheMedicament>> GetFichesMedicamentsAsync(
        IEnumerable<string> codes, CancellationToken ct = default)
    {
        var resultat = new Dictionary<string, FicheMedicament>(StringComparer.OrdinalIgnoreCase);
        // Blank codes are dropped and the rest trimmed and deduplicated before querying; a null
        // input gives an empty result.
        var idents = codes?
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .Distinct()
            .ToList();
        if (idents == null || idents.Count == 0)
        {
            return resultat;
        }

        try
        {
            using var ctx = _dbContextFactory();
            foreach (var produit in await ChargerProduitsAsync(ctx, idents, ct))
            {
                // Keys are re-trimmed so they match the trimmed identifiers the caller passed.
                resultat[produit.Key.Trim()] = new FicheMedicament(produit.Value.Item1, produit.Value.Item2);
            }
        }
        catch
        {
            // base CHIFA absente ou inaccessible
        }

        return resultat;
    }

    /// <summary>Liste des spécialités médicales, mémoïsée process-wide.</summary>
    public async Task<Dictionary<string, string>> GetSpecialitesAsync(CancellationToken ct = default)
    {
        if (_specialites != null)
        {
            return _specialites;
        }

        try
        {
            using var ctx = _dbContextFactory();
            var brut = await ctx.Set<Specialite>().AsNoTracking()
                .Select(s => new { s.CodeSp, s.Libelle })
                .ToListAsync(ct);

            var res = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in brut)
            {
                var code = s.CodeSp?.Trim();
                if (string.IsNullOrEmpty(code))
                {
                    continue;
                }
                // A blank label is stored as null rather than skipped; a code repeated with
                // different casing keeps the last label.
                res[code] = s.Libelle?.Trim()!;
            }

            _specialites = res;
            return res;
        }
        catch
        {
            // A fresh empty dictionary is returned and not cached, so the next call retries the
            // load.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Compose la posologie à partir de la chaîne brute séparée par '$' :
    /// libellés puis commentaires, joints par « × ».
    /// </summary>
    internal static string? ComposerPosologie(string? brute)
    {
        if (string.IsNullOrWhiteSpace(brute))
        {
            return null;
        }

        var champs = brute.Split('$')
            .Select(c => c?.Trim())
            .ToArray();

        // Fields beyond the end of the split read as null, so strings with fewer than four fields
        // are accepted.
        string? Champ(int i) => i < champs.Length ? champs[i] : null;

        // Libellés en index 0 et 1, commentaires en index 2 et 3.
        string libelle = string.Join(" ", new[] { Champ(0), Champ(1) }
            .Where(x => !string.IsNullOrEmpty(x)));

        string commentaire = string.Join(" ", new[] { Champ(2), Champ(3) }
            .Where(x => !string.IsNullOrEmpty(x)));

        if (libelle.Length == 0)
        {
            // With no label, the comments alone are returned; "$$x$" gives "x".
            return commentaire.Length > 0 ? commentaire : null;
        }

        // Example: "1 cp$matin$après repas$" gives "1 cp matin × après repas".
        return commentaire.Length > 0 ? $"{libelle} × {commentaire}" : libelle;
    }

    /// <summary>
    /// Joins name, dosage with unit, form and packaging with spaces, skipping empty parts; returns
    /// null when all are empty.
    /// </summary>
    internal static string? ComposerDesignation(string? nom, string? dosage, string? unite, string? forme, string? conditionnement)
    {
        var dosageUnite = ComposerDosage(dosage, unite);

        var champs = new[] { nom?.Trim(), dosageUnite, forme?.Trim(), conditionnement?.Trim() }
            .Where(x => !string.IsNullOrEmpty(x));

        var designation = string.Join(" ", champs);
        return designation.Length > 0 ? designation : null;
    }

    /// <summary>Accole l'unité au dosage, sauf si le dosage se termine déjà par cette unité.</summary>
    private static string? ComposerDosage(string? dosage, string? unite)
    {
        dosage = dosage?.Trim();
        unite = unite?.Trim();

        if (string.IsNullOrEmpty(dosage))
        {
            return unite;
        }

        if (string.IsNullOrEmpty(unite))
        {
            return dosage;
        }

        // Case-insensitive so "500MG" with unit "mg" stays "500MG" rather than becoming "500MG
        // mg".
        return dosage.EndsWith(unite, StringComparison.OrdinalIgnoreCase)
            ? dosage
            : $"{dosage} {unite}";
    }
}
