/*
 * Answers the mobile "stats.boitesVendues" action by turning a loosely typed request into a
 * sold-boxes statistics DTO. ExecuterAsync normalises the period and filters, resolves any product
 * search to a set of ids, then starts the main load, the comparison totals and the supplier list
 * concurrently. A shared local flag records whether either of the first two reads failed; when
 * set, the synthesis is replaced by a warning and the flag is returned to the client. The private
 * helpers canonicalise filter values, parse enums leniently and build the French perimeter label
 * included in the response.
 */
using DalvoNo.Modules.Statistiques.BoitesVendues;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Lecture des statistiques "boîtes vendues" pour le mobile : totaux, comparaison,
/// évolution et répartition par fournisseur / client / DCI / produit, avec synthèse.
/// </summary>
public class StatsBoitesVenduesHandler : IAgentHandler
{
    // Plafonds des listes envoyées au téléphone ; le nombre total de lignes est transmis à part.
    public const int PlafondAxe = 100;
    public const int PlafondPeriodes = 400;
    public const int PlafondOptionsFournisseurs = 1000;

    /// <summary>Canaux connus du modèle vente, dans l'ordre du filtre.</summary>
    private static readonly (string Cle, string Libelle)[] Canaux =
        [("Libre", "Vente libre"), ("Chifa", "CHIFA"), ("Preparation", "Préparation")];

    /// <summary>Catégories de produit connues du filtre.</summary>
    private static readonly (string Cle, string Libelle)[] Categories =
        [("Medicament", "Médicament"), ("Parapharmacie", "Parapharmacie"), ("Ingredient", "Ingrédient")];

    private readonly Func<AppDbContext> _dbFactory;

    public StatsBoitesVenduesHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    /// <summary>Nom de l'action.</summary>
    public string Methode => "stats.boitesVendues";

    /// <summary>Ex&#233;cute l'action et renvoie le r&#233;sultat s&#233;rialisable.</summary>
    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // Supplies an all-null request as the fallback, so every filter below must tolerate null.
        var req = StatsAgentCommun.Lire<BoitesVenduesRequest>(requete,
            () => new(null, null, null, null, null, null, null, null, null, null));
        var (du, au) = StatsAgentCommun.Periode(req.Du, req.Au);
        // An inverted range is swapped rather than rejected: from 31/03 to 01/03 is read as 01/03
        // to 31/03.
        if (au < du) (du, au) = (au, du);

        var repo = new BoitesVenduesRepository(_dbFactory);
        // Whitespace-only text counts as no search, so produitIds stays null and no product filter
        // applies.
        var recherche = string.IsNullOrWhiteSpace(req.Recherche) ? null : req.Recherche;
        var mode = LireModeRecherche(req.ModeRecherche);

        // Aucun produit trouvé devient un ensemble vide (zéro boîte), jamais un oubli du filtre.
        IReadOnlyCollection<Guid>? produitIds = null;
        // The search runs only when text is present, and its fallback is an empty array rather
        // than null.
        if (recherche is not null)
            produitIds = await StatsAgentCommun.Sur(
                () => repo.RechercherProduitsAsync(recherche, mode, ct), Array.Empty<Guid>());

        // Canal and Categorie hold only known keys or null, so an unknown value from the phone
        // drops that filter instead of matching nothing.
        var filtre = new FiltreBoites
        {
            DuKey = BoitesVenduesRepository.DateKey(du),
            AuKey = BoitesVenduesRepository.DateKey(au),
            FournisseurId = req.FournisseurId,
            ClientId = req.ClientId,
            Canal = Canonique(req.Canal, Canaux),
            Categorie = Canonique(req.Categorie, Categories),
            ProduitIds = produitIds,
        };

        var modeComp = LireComparaison(req.Comparaison);
        // When no comparison period comes back, the comparison read below is skipped and resolves
        // to null.
        var periodeComp = BoitesVenduesRepository.PeriodeComparaison(du, au, modeComp);

        // Les trois lectures partent en même temps.
        var echec = false;

        // Lecture dont l'échec (réseau, délai) lève `echec` et rend la valeur de repli ;
        // l'annulation, elle, remonte.
        async Task<T> Rubans<T>(Func<Task<T>> f, T repli)
        {
            // echec is only ever set to true, so one failing read marks the whole answer as
            // incomplete even if the other succeeded.
            try { return await f(); }
            catch (Exception) when (!ct.IsCancellationRequested) { echec = true; return repli; }
        }

        // A failed load yields an empty ResultatBoites, so the mapping below still has totals and
        // lists to read.
        var resT = Rubans(() => repo.ChargerAsync(filtre, 2000, ct), new ResultatBoites());
        // Uses the same filter with the comparison period's date keys, so both totals cover the
        // same perimeter.
        var compT = periodeComp is { } pc
            ? Rubans<TotauxBoites?>(() => repo.GetTotauxAsync(filtre.AvecPeriode(
                  BoitesVenduesRepository.DateKey(pc.Du), BoitesVenduesRepository.DateKey(pc.Au)), ct), null)
            : Task.FromResult<TotauxBoites?>(null);
        // Goes through Sur rather than Rubans, so a failure here never sets echec; only the
        // supplier choices are affected.
        var fournT = StatsAgentCommun.Sur(() => repo.ListerFournisseursAsync(ct), new List<(Guid, string)>());

        await Task.WhenAll(resT, compT, fournT);

        // All three tasks have completed after WhenAll, so Result returns without blocking.
        var resultat = resT.Result;
        var totaux = resultat.Totaux;
        var comp = compT.Result;
        var produits = resultat.Produits;
        List<(Guid Id, string Nom)> optionsFournisseurs = fournT.Result;

        // The label is built only when a comparison period exists; any other mode, or no period,
        // leaves both libComp and the comparison totals absent.
        var libComp = modeComp switch
        {
            ModeComparaison.PeriodePrecedente when periodeComp is { } p =>
                $"la période précédente ({p.Du:dd/MM/yyyy} – {p.Au:dd/MM/yyyy})",
            ModeComparaison.AnneePrecedente when periodeComp is { } p =>
                $"la même période l'an dernier ({p.Du:dd/MM/yyyy} – {p.Au:dd/MM/yyyy})",
            _ => null,
        };

        var perimetre = await DecrirePerimetreAsync(req, recherche, mode, resultat, optionsFournisseurs, repo, ct);

        var granulariteLue = LireGranularite(req.Granularite);
        // An explicit valid granularity wins; otherwise the step is derived from the length of the
        // period.
        var granulariteEffective = granulariteLue
            ?? BoitesVenduesRepository.PasParDefaut(du, au);

        // Null day rows become an empty list, so a failed or empty load yields no periods rather
        // than an exception.
        var periodes = BoitesVenduesRepository.Regrouper(
            resultat.Jours ?? [], granulariteEffective);

        // With echec set, the computed synthesis is skipped entirely and a single warning is
        // returned instead.
        var syntheseDto = echec ? StatsSyntheseMapper.VersDto(new DalvoNo.Modules.Statistiques.Synthese.SyntheseBuilder()
                .Attention("Une partie des chiffres n'a pas pu être lue : aucune conclusion n'est tirée d'un résultat incomplet.")
                .Construire())
            : StatsSyntheseMapper.Construire(() => BoitesVenduesSynthese.Construire(totaux, comp, libComp, resultat.Fournisseurs,
                resultat.Clients, produits, du, au, perimetre, resultat.Dcis));
        // Each list is capped and its full count is sent alongside. For example, 730 periods send
        // the last 400 entries with a count of 730. The product count comes from the totals, not
        // from the truncated list. The matched-product count is null when there was no search.
        return new BoitesVenduesStatsDto(
            DateOnly.FromDateTime(du), DateOnly.FromDateTime(au),
            granulariteEffective.ToString(),
            Totaux(totaux),
            comp is null ? null : Totaux(comp),
            libComp,
            periodes.TakeLast(PlafondPeriodes).Select(r => new BoitesPeriodeDto(
                DateOnly.FromDateTime(r.Debut), r.Periode,
                r.Boites, r.CA, r.CoutAchat, r.Benefice,
                r.NbVentes, r.Especes, r.Tpe, r.PartCA)).ToList(),
            periodes.Count,
            resultat.Fournisseurs.Take(PlafondAxe).Select(r => new BoitesFournisseurDto(
                r.Rang, r.FournisseurId, r.Fournisseur ?? "", r.Boites, r.CA, r.CoutAchat, r.Benefice,
                r.NbVentes, r.NbProduits, r.PartCA, r.PartBoites)).ToList(),
            resultat.Fournisseurs.Count,
            resultat.Clients.Take(PlafondAxe).Select(r => new BoitesClientDto(
                r.Rang, r.ClientId, r.Client ?? "", r.Boites, r.CA, r.CoutAchat, r.Benefice,
                r.NbVentes, r.NbProduits, r.Especes, r.Tpe, r.DernierAchat.HasValue
                    ? DateOnly.FromDateTime(r.DernierAchat.Value) : null, r.PartCA)).ToList(),
            resultat.Clients.Count,
            resultat.Dcis.Take(PlafondAxe).Select(r => new BoitesDciDto(
                r.Rang, r.DciId, r.Dci ?? "", r.Boites, r.CA, r.CoutAchat, r.Benefice,
                r.NbVentes, r.NbProduits, r.PartCA, r.PartBoites)).ToList(),
            resultat.Dcis.Count,
            produits.Take(PlafondAxe).Select(r => new BoitesProduitDto(
                r.Rang, r.ProduitId, r.Produit ?? "", r.Type ?? "", r.Boites, r.CA, r.CoutAchat,
                r.Benefice, r.NbVentes, r.PartCA)).ToList(),
            totaux.NbProduits,
            produitIds?.Count,
            perimetre,
            optionsFournisseurs
                .Take(PlafondOptionsFournisseurs)
                .Select(f => new BoitesOptionFournisseurDto(f.Id, f.Nom)).ToList(),
            echec,
            syntheseDto);
    }

    /// <summary>
    /// Maps the totals field by field; it is used for both the main and the comparison totals.
    /// </summary>
    private static BoitesTotauxDto Totaux(TotauxBoites t) => new(
        t.Boites, t.CA, t.CoutAchat, t.Benefice, t.NbVentes, t.NbLignes,
        t.Especes, t.Tpe, t.PartCaisse, t.NbProduits, t.NbClients, t.NbFournisseurs,
        t.NbLignesAPerte, t.PerteLignes);

    /// <summary>Clé canonique d'une valeur de filtre, ou null si absente ou inconnue.</summary>
    private static string? Canonique(string? valeur, (string Cle, string Libelle)[] options) =>
        string.IsNullOrWhiteSpace(valeur)
            ? null
            : options.FirstOrDefault(o =>
                string.Equals(o.Cle, valeur.Trim(), StringComparison.OrdinalIgnoreCase)).Cle;

    /// <summary>Libellé d'une valeur de filtre (clé canonique ou nom libre).</summary>
    private static string Libelle(string valeur, (string Cle, string Libelle)[] options) =>
        options.FirstOrDefault(o => o.Cle == valeur).Libelle ?? valeur;

    /// <summary>Mode de recherche produit du contrat (nom ou DCI par défaut).</summary>
    private static ModeRecherche LireModeRecherche(string? s) =>
        Enum.TryParse<ModeRecherche>(s, true, out var m) && Enum.IsDefined(m) ? m : ModeRecherche.NomOuDci;

    /// <summary>Mode de comparaison du contrat (période précédente par défaut).</summary>
    private static ModeComparaison LireComparaison(string? s) =>
        Enum.TryParse<ModeComparaison>(s, true, out var c) && Enum.IsDefined(c) ? c : ModeComparaison.PeriodePrecedente;

    /// <summary>Granularité du contrat ; null si absente ou inconnue.</summary>
    private static GranulariteBoites? LireGranularite(string? s) =>
        Enum.TryParse<GranulariteBoites>(s, true, out var g) && Enum.IsDefined(g) ? g : null;

    /// <summary>Libellé français du mode de recherche produit.</summary>
    private static string LibelleModeRecherche(ModeRecherche m) => m switch
    {
        ModeRecherche.Nom => "Nom commercial",
        ModeRecherche.Dci => "DCI",
        _ => "Nom ou DCI",
    };

    /// <summary>
    /// Libellé du périmètre filtré (fournisseur, client, canal, catégorie, recherche), ou null
    /// sans filtre. Le nom d'un client absent du résultat est relu via le repository, sans faire
    /// échouer la lecture.
    /// </summary>
    private static async Task<string?> DecrirePerimetreAsync(BoitesVenduesRequest req, string? recherche,
        ModeRecherche mode, ResultatBoites res, List<(Guid Id, string Nom)> fournisseurs,
        BoitesVenduesRepository repo, CancellationToken ct)
    {
        // Parts are appended in a fixed order: supplier, client, channel, category, search.
        var parts = new List<string>();
        if (req.FournisseurId is { } fid)
        {
            // The name is looked up first in the supplier options, then in the result's supplier
            // rows, which helps when the options read failed.
            var nom = fournisseurs.Where(f => f.Id == fid).Select(f => f.Nom).FirstOrDefault()
                ?? res.Fournisseurs.Where(r => r.FournisseurId == fid).Select(r => r.Fournisseur).FirstOrDefault();
            // Guid.Empty is labelled as the no-supplier group before any name lookup is used.
            parts.Add($"le fournisseur {(fid == Guid.Empty ? "Sans fournisseur (inventaire, régularisation…)" : nom ?? "inconnu")}");
        }
        if (req.ClientId is { } cid)
        {
            // Client id 0 denotes counter sales with no client; any other id is first looked up in
            // the result's client rows.
            var nomRep = cid == 0 ? "Comptoir (sans client)"
                         : res.Clients.Where(r => r.ClientId == cid).Select(r => r.Client).FirstOrDefault();
            // The full client list is read only when the rows lack the name, and "#id" is the last
            // resort.
            parts.Add($"le client {nomRep ?? (await StatsAgentCommun.Sur(() => repo.ListerClientsAsync(ct), new()))
                .Where(c => c.Id == cid).Select(c => c.Nom).FirstOrDefault() ?? $"#{cid}"}");
        }
        // Canonicalised again from the raw request, so an unknown channel adds no part, matching
        // the filter that was actually applied.
        var canal = Canonique(req.Canal, Canaux);
        if (canal is not null) parts.Add(Libelle(canal, Canaux));
        var categorie = Canonique(req.Categorie, Categories);
        if (categorie is not null) parts.Add(Libelle(categorie, Categories));
        if (recherche is not null)
            parts.Add($"« {recherche.Trim()} » ({LibelleModeRecherche(mode)})");
        // With no filter at all the result is null, not an empty string.
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }
}
