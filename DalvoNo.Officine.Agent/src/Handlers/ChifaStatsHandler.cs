/*
 * Serves the agent method "chifaStats.get". It reads an optional date range from the request
 * payload, defaulting to January 1 of the current year through today, and starts eleven queries on
 * ChifaStatistiquesRepository concurrently. Each query runs through Sur, so a failing query yields
 * an empty fallback instead of failing the whole response. Once all queries finish, it computes
 * each centre's share of the billed total and fills in months that have no data. It then builds
 * the interpreted synthesis through StatsSyntheseMapper and maps every section into one
 * ChifaStatsDto.
 */
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.CHIFA.Statistiques;
using DalvoNo.Modules.Statistiques.Synthese;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using System.Text.Json;
using static DalvoNo.Modules.CHIFA.Exploration.ChifaCodes;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Statistiques CHIFA pour le mobile (l’agent détient l’accès aux
/// données ; le mobile consomme l’agrégat). Mêmes lignes que l’onglet
/// « Statistiques » de l’onglet CHIFA du poste — réutilise
/// <see cref="ChifaStatistiquesRepository"/>. Plage par défaut :
/// année courante.
/// </summary>
public class ChifaStatsHandler : IAgentHandler
{
    /// <summary>
    /// Connection factory; the repository built per request calls its Creer method whenever it
    /// needs a connection.
    /// </summary>
    private readonly ChifaDbFactory _chifaDb;

    public ChifaStatsHandler(ChifaDbFactory chifaDb)
    {
        _chifaDb = chifaDb;
    }

    public string Methode => "chifaStats.get";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A null or empty payload is replaced by the JSON literal "null", which deserializes to
        // null and falls back to a request with both bounds null, so both defaults below apply.
        var q = JsonSerializer.Deserialize<ChifaStatsRequest>(
                    string.IsNullOrEmpty(requete.PayloadJson) ? "null" : requete.PayloadJson, WireJson.Options)
                ?? new ChifaStatsRequest(null, null);

        var aujourdhui = DateTime.Today;
        // Both bounds are normalised to midnight so the range comparisons work on whole days.
        var du = (q.Du ?? new DateOnly(aujourdhui.Year, 1, 1)).ToDateTime(TimeOnly.MinValue).Date;
        var auInclus = (q.Au ?? DateOnly.FromDateTime(aujourdhui))
                       .ToDateTime(TimeOnly.MinValue).Date;
        // The caller's end day is inclusive, but the queries take an exclusive bound: an end day D
        // becomes midnight of D+1, so every row dated D is counted.
        var auExclus = auInclus.AddDays(1);

        // The repository receives a delegate rather than an open connection, so connections are
        // created on its side as queries need them.
        var repo = new ChifaStatistiquesRepository(() => _chifaDb.Creer());

        // Agrégats SQL en parallèle — tolérants : une requête en
        // erreur (schéma absent, SP non encore déployé…) n'abat pas
        // les statistiques de l'agent : section vide, reste servi.
        var summaryT = Sur<ChifaStatsSummary>(() => repo.GetSummaryAsync(du, auExclus, ct),
                                              new ChifaStatsSummary());
        // Each fallback is a non-null empty value, so the mapping and synthesis below never see
        // null sections.
        var mensuelT = Sur(() => repo.GetMensuelAsync(du, auExclus, ct), new List<MoisStat>());
        var centresT = Sur(() => repo.GetCentresAsync(du, auExclus, 15, ct),
                                           new List<CentreStat>());
        var medsT = Sur(() => repo.GetTopMedicamentsAsync(du, auExclus, 20, ct),
                                           new List<MedicamentStat>());
        var tauxT = Sur(() => repo.GetTauxAsync(du, auExclus, ct), new List<TauxStat>());
        var typesT = Sur(() => repo.GetTypesBeneficiairesAsync(du, auExclus, ct),
                                           new List<TypeBenefStat>());
        var cmT = Sur(() => repo.GetControleMedicalAsync(du, auExclus, ct), new CmStat());
        var motifsT = Sur(() => repo.GetMotifsRejetAsync(du, auExclus, 8, ct),
                                           new List<MotifRejetStat>());
        var bordT = Sur(() => repo.GetBordereauxAsync(du, auExclus, ct),
                                           new List<BordereauEtatStat>());
        var prescT = Sur(() => repo.GetTopPrescripteursAsync(du, auExclus, 15, ct),
                                           new List<PrescripteurStat>());
        var clientsT = Sur(() => repo.GetTopClientsAsync(du, auExclus, 15, ct),
                                           new List<ClientStat>());

        // Sur swallows query failures, so this wait does not throw for a failed section; it
        // guarantees every task is complete, so the later .Result reads do not block.
        await Task.WhenAll(summaryT, mensuelT, centresT, medsT, tauxT, typesT, cmT,
                            motifsT, bordT, prescT, clientsT);

        var s = await summaryT;
        var cm = await cmT;
        var centres = centresT.Result;
        // Percentages use the summary total: a centre with Total 250 out of TotalFacture 1000 gets
        // 25. A zero total gives 0 instead of dividing by zero.
        var tot = (double)s.TotalFacture;
        foreach (var c in centres)
            c.Pct = tot > 0 ? (double)c.Total / tot * 100 : 0;

        // The inclusive end is used here so that the month containing the last day appears on the
        // axis.
        var axeMensuel = AxeMensuel(du, auInclus, mensuelT.Result);

        // Synthèse intelligente : toute l’interprétation
        // (KPIs, évolution, top pharmacien, points d’attention…) est
        // calculée ici par le MÊME `ChifaStatistiquesSynthese` que le
        // poste CHIFA, puis émise en données neutres. Le mobile ne
        // réinterprète rien : il restitue.
        var synthese = StatsSyntheseMapper.Construire(() =>
            ChifaStatistiquesSynthese.Construire(
                s, axeMensuel, centres, medsT.Result, tauxT.Result, cm,
                motifsT.Result, bordT.Result, prescT.Result, du, auInclus, aujourdhui));

        // The DTO reports the inclusive end date; bordereau states go through EtatBordereau and an
        // emoji, and beneficiary types get an emoji.
        return new ChifaStatsDto(
            DateOnly.FromDateTime(du),
            DateOnly.FromDateTime(auInclus),
            new ChifaStatsSummaryDto(s.TotalFacture, s.PartCnas, s.PartOfficine,
                s.PartMutuelle, s.MontantMajoration, s.NbFactures, s.NbBeneficiaires,
                s.NbLignes, s.QteDispensee, s.MontantVire, s.NbBordereaux, s.DuCaisse, s.Recouvre),
            (await mensuelT).Select(m => new ChifaMoisStatDto(m.Annee, m.Mois,
                                            m.Total, m.Cnas, m.Nb)).ToList(),
            (await centresT).Select(c => new ChifaCentreStatDto(c.Code, c.Nom,
                                            c.Total, c.Cnas, c.Nb)).ToList(),
            (await medsT).Select(x => new ChifaMedicamentStatDto(x.Rang, x.NumEnr, x.Nom,
                                            x.Dci, x.Montant, x.Qte, x.NbLignes)).ToList(),
            (await tauxT).Select(t => new ChifaTauxStatDto(t.Code, t.Label, t.Total,
                                            t.Nb)).ToList(),
            (await typesT).Select(t => new ChifaTypeBenefStatDto(t.Type, EmojiType(t.Type),
                                            t.Nb, t.NbFactures, t.Montant)).ToList(),
            new ChifaCmStatDto(cm.NbFactures, cm.QteTotal, cm.QteAccord, cm.QteRej,
                               cm.Montant, cm.NbLignesRejetees),
            (await motifsT).Select(m => new ChifaMotifRejetStatDto(m.Motif,
                                            m.Nb)).ToList(),
            (await bordT).Select(b => new ChifaBordereauEtatStatDto(
                                            EtatBordereau(b.Etat),
                                            EmojiEtatBordereau(b.Etat),
                                            b.Nb, b.MontantVire)).ToList(),
            (await prescT).Select(p => new ChifaPrescripteurStatDto(p.Rang, p.Nom,
                                            p.Nb, p.Montant)).ToList(),
            (await clientsT).Select(c => new ChifaClientStatDto(c.Rang, c.NumAssure,
                                            c.Nom, c.NbBeneficiaires,
                                            c.Nb, c.Montant)).ToList(),
            Synthese: synthese);
    }

    // ═════════════════════════════════════════════════════════════════
    // Axe mensuel continu — comblement des mois vides (les requêtes SQL
    // ne renvoient que les mois ayant des factures ; on recrée la
    // continuité du 1er au dernier mois de la plage, max 36).
    // ═════════════════════════════════════════════════════════════════
    private static readonly string[] MoisFr =
        { "Janv", "Févr", "Mars", "Avr", "Mai", "Juin", "Juil", "Août", "Sept", "Oct", "Nov", "Déc" };

    /// <summary>
    /// Returns one entry per calendar month from the month of du through the month of au, reusing
    /// query rows where they exist and inserting empty ones otherwise.
    /// </summary>
    private static List<MoisStat> AxeMensuel(DateTime du, DateTime au,
                                                               List<MoisStat> data)
    {
        // Keyed by (year, month); a duplicate pair in data makes ToDictionary throw.
        var dico = data.ToDictionary(d => (d.Annee, d.Mois));
        var resultat = new List<MoisStat>();
        // Both ends are truncated to the first of their month, so a range from mid-January to
        // early March yields January, February and March.
        var d0 = new DateTime(du.Year, du.Month, 1);
        var dN = new DateTime(au.Year, au.Month, 1);
        int ch = 0;
        // The counter caps the axis at 36 entries; a longer range keeps only its first 36 months.
        while (d0 <= dN && ch++ < 36)
        {
            // Month 3 of year 2005 gives "Mars 05"; the year is reduced to two digits.
            string label = $"{MoisFr[d0.Month - 1]} {d0.Year % 100:00}";
            if (dico.TryGetValue((d0.Year, d0.Month), out var ms))
            {
                // Existing rows are relabelled in place and keep their totals.
                ms.Label = label;
                resultat.Add(ms);
            }
            else
            {
                // A missing month gets only year, month and label; its other fields keep their
                // defaults.
                resultat.Add(new MoisStat
                {
                    Annee = d0.Year, Mois = d0.Month, Label = label
                });
            }
            d0 = d0.AddMonths(1);
        }
        return resultat;
    }

    /// <summary>
    /// Any type not listed, including null, gets the generic group emoji.
    /// </summary>
    private static string EmojiType(string type) => type switch
    {
        "Assuré" => "👤",
        "Enfant" => "🧒",
        "Conjoint" => "💍",
        "Parent" => "🧓",
        _ => "👥"
    };

    /// <summary>
    /// A null or unknown state code gets the plain document emoji.
    /// </summary>
    private static string EmojiEtatBordereau(char? etat) => etat switch
    {
        'O' => "📂",
        'C' => "🔒",
        'V' => "💸",
        _ => "📄"
    };

    /// <summary>Exécute une requête de stat ; sur erreur renvoie
    /// <paramref name="repli"/> — une section qui ne charge pas reste
    /// vide, les autres sont servies quand même.</summary>
    internal static async Task<T> Sur<T>(Func<Task<T>> f, T repli)
    {
        // The bare catch returns the fallback for any exception, whether thrown synchronously by f
        // or while awaiting it, including cancellation of the token.
        try { return await f(); }
        catch { return repli; }
    }
}
